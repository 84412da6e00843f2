namespace NetworkUtils
{
	/// <summary>
	/// The byte codes of the update protocol, shared by MisaDex and its update server. The first
	/// four are the markers given to TcpConnection.Setup: STX, ETX, EOT and TAB; each other code
	/// starts a message, and none of them is a space.
	/// </summary>
	public enum FileMsgCodes : byte
	{
		MSG_START = 2,
		MSG_END = 3,
		DISCONNECT = 4,
		FILE_DATA_INDENTTED = 9,
		FILE_SERVER_HELLO = 10,
		FILE_UPDATE_AVAILABLE = 11,
		FILE_UP_TO_DATE = 12,
		FILE_NOT_FOUND = 13,
		FILE_START = 14,
		FILE_CANCEL = 15,
		FILE_REQ = 16,
		FILE_DATA_ACK = 17,
		FILE_DATA = 18,
		FILE_DONE = 19,
		FILE_MD5 = 20
	}
}
