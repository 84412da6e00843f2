/*
 * Frames and exchanges byte messages over TCP, either as a server that accepts many clients or as
 * a client holding one connection. A Setup overload must first give START_BYTE a value other than
 * 0xff, because StartConnection throws otherwise; after that, StartServer or a StartClient
 * overload can run. Each connection gets a background thread running HandleTcpComm, which gathers
 * reads into messages for OnReceiveMessageEvent. Send wraps payloads between START_BYTE and
 * END_BYTE, while SendRaw writes them unchanged. Stop clears the shared m_bKeepRunning flag,
 * aborts the threads and closes the sockets.
 */
namespace NetworkUtils
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;

    public partial class TcpConnection
    {
		public static int DEFAULT_TCP_PORT = 3000;
		public int TcpPort = DEFAULT_TCP_PORT;
		public IPAddress Ip = IPAddress.Parse("127.0.0.1");
		/// <summary>
		/// All four frame marks default to 0xff until a Setup overload replaces them.
		/// </summary>
		public byte START_BYTE = 0xff;
		public byte END_BYTE = 0xff;
		public byte DISCONNECT_BYTE = 0xff;
		public byte RAW_DATA_BYTE = 0xff;
		public TcpClient tcpClient;
		private Thread tcpClientThread;
		private TcpListener tcpListener;
		private Thread tcpListenThread;
		private bool m_bKeepRunning = true;
		private ASCIIEncoding ASCIIEncoder = new ASCIIEncoding();
		private IPEndPoint m_serverEndPoint = null;
		/// <summary>
		/// Size of each socket read; a larger packet takes several reads inside HandleTcpComm's
		/// inner loop.
		/// </summary>
		public const int DEFAULT_BUF_SIZE = 4096;
		private bool m_bAtLeastOneClientConnected = false;
		private bool m_bConnectionFailed = false;
		public long m_nLastPacketRcvTime;

		public enum TcpPurposes { TcpServer=0, TcpClient=1 };
		TcpPurposes m_Purpose;

		public bool AtLeastOneClientConnected
		{
			get
			{
				return m_bAtLeastOneClientConnected;
			}
		}

		public bool ConnectionFailed
		{
			get
			{
				return m_bConnectionFailed;
			}
		}

		public TcpPurposes Purpose
		{
			get
			{
				return m_Purpose;
			}
		}

		public void Setup(byte start, byte end, byte discon, byte raw)
		{
			START_BYTE = start;
			END_BYTE = end;
			DISCONNECT_BYTE = discon;
			RAW_DATA_BYTE = raw;
		}

		/// <summary>
		/// Sets all four marks to 0, which passes the start check but leaves the marks equal to one
		/// another.
		/// </summary>
		public void Setup()
		{
			START_BYTE = 0;
			END_BYTE = 0;
			DISCONNECT_BYTE = 0;
			RAW_DATA_BYTE = 0;
		}

		/// <summary>
		/// m_bKeepRunning is cleared first so the loops exit on their next check; a later start sets
		/// it again. The fields are nulled so a later start creates fresh objects.
		/// </summary>
		public void Stop()
		{
			m_bKeepRunning = false;
			if (tcpListenThread != null) tcpListenThread.Abort();
			if (tcpClientThread != null) tcpClientThread.Abort();
			if (tcpListener != null) tcpListener.Stop();
			if (tcpClient != null)
			{
				if (tcpClient.Connected)
				{
					if (tcpClient.GetStream() != null) tcpClient.GetStream().Close();
				}
				tcpClient.Close();
			}
			tcpListenThread = null;
			tcpClientThread = null;
			tcpListener = null;
			tcpClient = null;
		}

		public TcpConnection(Action<TcpConnection, TcpClient, byte[]> RcvMethod)
		{
			Initialize(RcvMethod, null, null);
		}

		public TcpConnection(Action<TcpConnection, TcpClient, byte[]> RcvMethod, Action<TcpConnection, TcpClient, Thread> ClientConnectMethod)
		{
			Initialize(RcvMethod, ClientConnectMethod, null);
		}

		public TcpConnection(Action<TcpConnection, TcpClient, byte[]> RcvMethod, Action<TcpConnection, TcpClient, Thread> ClientConnectMethod, Action<TcpConnection, TcpClient> DisconnectMethod)
		{
			Initialize(RcvMethod, ClientConnectMethod, DisconnectMethod);
		}

		/// <summary>
		/// Handlers are added rather than replaced, so calling this again subscribes them twice; a
		/// null handler adds nothing.
		/// </summary>
		public void Initialize(Action<TcpConnection, TcpClient, byte[]> RcvMethod, Action<TcpConnection, TcpClient, Thread> ClientConnectMethod, Action<TcpConnection, TcpClient> DisconnectMethod)
		{
			OnReceiveMessageEvent += RcvMethod;
			OnNewClientConnectedEvent += ClientConnectMethod;
			OnDisconnectEvent += DisconnectMethod;
		}

		/// <summary>
		/// Connects to the Ip and TcpPort already set.
		/// </summary>
		public void StartClient()
		{
			StartClient(null);
		}

		public void StartClient(string strIp, int nPort)
		{
			Ip = NetUtils.GetIpAddressFromString(strIp);
			TcpPort = nPort;
			StartClient(null);
		}

		public void StartClient(IPAddress newIp, int nPort)
		{
			Ip = newIp;
			TcpPort = nPort;
			StartClient(null);
		}

		public void StartClient(IPEndPoint serverEndPoint)
		{
			m_Purpose = TcpPurposes.TcpClient;
			// A given end point overrides Ip and TcpPort; without one, the end point is built from
			// those fields.
			if (serverEndPoint == null)
			{
				// A host name that did not resolve leaves Ip null; the connect then fails.
				m_serverEndPoint = Ip == null ? null : new IPEndPoint(Ip, TcpPort);
			}
			else
			{
				Ip = serverEndPoint.Address;
				TcpPort = serverEndPoint.Port;
				m_serverEndPoint = serverEndPoint;
			}
			StartConnection();
		}

		public void StartServer()
		{
			m_Purpose = TcpPurposes.TcpServer;
			StartConnection();
		}

		private void StartConnection()
		{
			if (START_BYTE == 0xff) throw new DivideByZeroException();
			// Resets the flags that Stop or a failed connect left behind, so the same object can
			// start again.
			m_bConnectionFailed = false;
			m_bKeepRunning = true;
			switch (m_Purpose)
			{
				case TcpPurposes.TcpServer:
					StartTcpServer();
					break;
				case TcpPurposes.TcpClient:
					// Only client mode reports failure here; the server just starts its listener
					// thread.
					m_bConnectionFailed = ! StartTcpClient();
					break;
			}
		}

		private void StartTcpServer()
		{
			// Listens on every local interface; Ip is used only in client mode.
			tcpListener = new TcpListener(IPAddress.Any, TcpPort);
			tcpListenThread = new Thread(new ThreadStart(ListenForTcpClients));
			tcpListenThread.IsBackground = true;
			tcpListenThread.Start();
		}

		/// <summary>
		/// Connects synchronously. On failure the socket is closed and tcpClient is set to null, so
		/// Send without a client argument then returns false.
		/// </summary>
		private bool StartTcpClient()
		{
			tcpClient = new TcpClient();
			try
			{
				tcpClient.Connect(m_serverEndPoint);
			}
			catch (Exception e)
			{
				if (tcpClient != null)
				{
					if (tcpClient.Connected)
					{
						if (tcpClient.GetStream() != null) tcpClient.GetStream().Close();
					}
					tcpClient.Close();
					tcpClient = null;
				}
				Console.WriteLine(e);
				return false;
			}

			// One receive thread serves the client connection, so any earlier one is aborted
			// before the new one starts.
			if (tcpClientThread != null) tcpClientThread.Abort();

			tcpClientThread = new Thread(new ParameterizedThreadStart(HandleTcpComm));
			tcpClientThread.IsBackground = true;
			tcpClientThread.Start(tcpClient);

			// The handler is raised after the thread starts, so messages may arrive before it
			// runs.
			if (OnNewClientConnectedEvent != null) OnNewClientConnectedEvent(this, tcpClient, tcpClientThread);
			return true;
		}

		private void ListenForTcpClients()
		{
			tcpListener.Start();

			// AcceptTcpClient blocks, so the flag is checked again only after the next client
			// arrives.
			while (m_bKeepRunning)
			{
				TcpClient client = tcpListener.AcceptTcpClient();
				// Each accepted client gets its own background reader thread; the handler receives
				// both so the caller can keep or address them.
				Thread clientThread = new Thread(new ParameterizedThreadStart(HandleTcpComm));
				clientThread.IsBackground = true;
				clientThread.Start(client);
				if (OnNewClientConnectedEvent != null) OnNewClientConnectedEvent(this, client, clientThread);
			}
		}

		/// <summary>
		/// With no disconnect handler, a closed connection reaches the receive handler as the
		/// three-byte frame START_BYTE, DISCONNECT_BYTE, END_BYTE, the same shape Send produces for
		/// a one-byte code.
		/// </summary>
		private void ReportDisconnect(TcpClient client)
		{
			if (OnDisconnectEvent != null)
			{
				OnDisconnectEvent(this, client);
				return;
			}
			if (OnReceiveMessageEvent != null)
			{
				byte[] buf = new byte[3];
				buf[0] = START_BYTE;
				buf[1] = DISCONNECT_BYTE;
				buf[2] = END_BYTE;
				OnReceiveMessageEvent(this, client, buf);
			}
		}

		/// <summary>
		/// Runs on one thread per connection. Each pass of the outer loop gathers one packet by
		/// joining reads for as long as the stream reports more data. Packets then build up a
		/// message until it reaches the length CountRequiredBytes gives for its first packet, or
		/// that packet's own length when no counter is set.
		/// </summary>
		private void HandleTcpComm(object client)
		{
			TcpClient tcpClient = (TcpClient)client;
			NetworkStream clientStream = tcpClient.GetStream();

			byte[] split = null;
			byte[] message = null;
			int nBytesThisBuffer = 0;
			int nBytesThisPacket = 0;
			int nBytesExpectedForMsg = 0;

			while (m_bKeepRunning)
			{
				nBytesThisPacket = 0;
				do
				{
					// On later passes the bytes already held are copied aside, a new read is made,
					// and split is rebuilt as the old bytes followed by the new ones. Example:
					// 4096 held bytes plus a 1000-byte read give a 5096-byte split.
					nBytesThisBuffer = nBytesThisPacket;
					if (nBytesThisBuffer > 0)
					{
						byte[] temp = new byte[nBytesThisBuffer];
						System.Buffer.BlockCopy(split, 0, temp, 0, nBytesThisBuffer);
						byte[] fromSocket = new byte[DEFAULT_BUF_SIZE];
						int nFromSocket = 0;
						try
						{
							nFromSocket = clientStream.Read(fromSocket, 0, DEFAULT_BUF_SIZE);
						}
						catch
						{
							// The packet is dropped; the zero count below reports the disconnect.
							nBytesThisPacket = 0;
							break;
						}
						nBytesThisPacket += nFromSocket;
						split = new byte[nBytesThisPacket];
						System.Buffer.BlockCopy(temp, 0, split, 0, temp.Length);
						System.Buffer.BlockCopy(fromSocket, 0, split, temp.Length, nFromSocket);
					}
					else
					{
						// First read of a packet; split may be only partly filled, so
						// nBytesThisPacket, not split.Length, gives its size.
						split = new byte[DEFAULT_BUF_SIZE];
						try
						{
							nBytesThisPacket += clientStream.Read(split, 0, DEFAULT_BUF_SIZE);
						}
						catch
						{
							// Nothing was read, so the zero count below reports the disconnect.
							break;
						}
					}
				}
				while (clientStream.DataAvailable);

				// A read returning 0 bytes, or failing, means the connection has closed.
				if (nBytesThisPacket == 0)
				{
					ReportDisconnect(tcpClient);
					break;
				}

				// A new message starts here; the counter is asked only once, on the message's
				// first packet, for the total length.
				if (nBytesExpectedForMsg <= 0)
				{
					message = new byte[nBytesThisPacket];
					System.Buffer.BlockCopy(split, 0, message, 0, nBytesThisPacket);

					if (CountRequiredBytes != null)
						nBytesExpectedForMsg = CountRequiredBytes(message);
					else
						nBytesExpectedForMsg = message.Length;
				}
				else
				{
					// A message in progress gets the packet appended. Example: the counter returns
					// 10000, and packets of 4096, 4096 and 2000 bytes give 4096, 8192 and then
					// 10192, which completes it.
					byte[] temp = new byte[message.Length + nBytesThisPacket];
					System.Buffer.BlockCopy(message, 0, temp, 0, message.Length);
					System.Buffer.BlockCopy(split, 0, temp, message.Length, nBytesThisPacket);
					message = temp;
				}

				if (message.Length >= nBytesExpectedForMsg)
				{
					// Resetting the count makes the next packet start a new message; a counter
					// that returns 0 or less makes every packet a message of its own.
					nBytesExpectedForMsg = 0;
					if (OnReceiveMessageEvent != null)
						OnReceiveMessageEvent(this, tcpClient, message);
				}
			}
			// Reached after a disconnect, or once Stop clears the flag, and closes this
			// connection's socket.
			if (tcpClient.Connected)
			{
				if (tcpClient.GetStream() != null) tcpClient.GetStream().Close();
			}
			tcpClient.Close();
		}

		/// <summary>
		/// The code goes out framed as START_BYTE, code, END_BYTE.
		/// </summary>
		public bool Send(byte Code, TcpClient client)
		{
			byte[] msg = new byte[1];
			msg[0] = Code;
			return Send(msg, client);
		}

		/// <summary>
		/// Overloads without a client use tcpClient, which is null unless StartClient connected or
		/// a caller set it; in that case they return false.
		/// </summary>
		public bool Send(byte Code)
		{
			return Send(Code, tcpClient);
		}

		public bool Send(string strMsg, TcpClient client)
		{
			// An empty string sends nothing but still reports success; any other string is encoded
			// as ASCII.
			if (strMsg == "") return true;
			byte[] msg = ASCIIEncoder.GetBytes(strMsg);
			return Send(msg, client);
		}

		public bool Send(string strMsg)
		{
			return Send(strMsg, tcpClient);
		}

		public bool Send(byte[] buffer)
		{
			return Send(buffer, tcpClient);
		}
		/// <summary>
		/// Frames the payload, so a 3-byte payload becomes a 5-byte write: START_BYTE, the payload,
		/// END_BYTE. Returns false when the client is null or not connected, or when the write
		/// throws.
		/// </summary>
		public bool Send(byte[] buffer, TcpClient client)
		{
			if (client == null) return false;
			byte[] sendBuffer = new byte[buffer.Length + 2];
			sendBuffer[0] = START_BYTE;
			Buffer.BlockCopy(buffer, 0, sendBuffer, 1, buffer.Length);
			sendBuffer[sendBuffer.Length - 1] = END_BYTE;
			if (client != null && client.Connected)
			{
				NetworkStream clientStream = client.GetStream();
				if (clientStream != null)
				{
					try
					{
						clientStream.Write(sendBuffer, 0, sendBuffer.Length);
						clientStream.Flush();
						return true;
					}
					catch { return false; }
				}
			}
			return false;
		}

		public bool SendRaw(byte[] buffer)
		{
			return SendRaw(buffer, tcpClient);
		}

		/// <summary>
		/// Writes the bytes without framing; unlike Send, an exception from the write reaches the
		/// caller instead of becoming false.
		/// </summary>
		public bool SendRaw(byte[] buffer, TcpClient client)
		{
			if (client != null && client.Connected)
			{
				NetworkStream clientStream = client.GetStream();
				clientStream.Write(buffer, 0, buffer.Length);
				clientStream.Flush();
				return true;
			}
			return false;
		}
	}
}
