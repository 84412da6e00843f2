/*
 * Declares the callbacks TcpConnection raises for received messages, new connections with their
 * reader thread and disconnects, plus a static hook that sizes incoming messages.
 */
namespace NetworkUtils
{
	using System;
	using System.Net.Sockets;
	using System.Threading;

	public partial class TcpConnection
	{
		public delegate int ByteCounter(byte[] message);
		static public event ByteCounter CountRequiredBytes;
		public event Action<TcpConnection, TcpClient, byte[]> OnReceiveMessageEvent;
		public event Action<TcpConnection, TcpClient, Thread> OnNewClientConnectedEvent;
		public event Action<TcpConnection, TcpClient> OnDisconnectEvent;
	}
}
