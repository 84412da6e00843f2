/*
 * Wraps one UDP socket that acts as either a server or a client, chosen at construction, and hands
 * each received datagram to OnReceiveMessageEvent subscribers from a background thread. Start
 * fixes the server endpoint and then binds. A server binds UdpServerPort and loops in Receive,
 * remembering the last sender; a client binds loopback on UdpClientPort and loops in Receive.
 * SendData uses whichever socket exists: the server replies to the last sender's address at
 * UdpClientPort, and the client sends to the stored server endpoint. Stop clears the run flag and
 * closes the sockets, which makes the blocked Receive calls throw.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace NetworkUtils
{
    public class UdpConnection
    {
        /// <summary>
        /// Selects the branch that StartConnection takes.
        /// </summary>
        public enum UdpPurposes { UdpServer, UdpClient };
        
        #region Public_Members
        /// <summary>
        /// In the shown code, handlers are passed this connection, a null UdpClient and the
        /// datagram bytes; a three-byte zeroed buffer marks a receive failure.
        /// </summary>
        public event Action<UdpConnection, UdpClient, byte[]> OnReceiveMessageEvent;
        public int UdpServerPort = DEFAULT_UDP_SERVER_PORT;
        /// <summary>
        /// The client binds loopback on this port, and the server sends every reply to this port
        /// whatever the sender's source port was.
        /// </summary>
        public int UdpClientPort = DEFAULT_UDP_CLIENT_PORT;
        public IPAddress Ip = IPAddress.Parse("127.0.0.1");
        /// <summary>
        /// These defaults are static and writable, so a change affects only instances created
        /// afterwards.
        /// </summary>
        public static int DEFAULT_UDP_SERVER_PORT = 3000;
        public static int DEFAULT_UDP_CLIENT_PORT = 4000;
  

        public bool AtLeastOneClientConnected { get { return m_bAtLeastOneClientConnected; } }
        public bool ConnectionFailed { get { return m_bConnectionFailed; } }
        public long m_nLastPacketRcvTime = 0;
        public UdpPurposes Purpose { get { return m_Purpose; } }
        #endregion

        #region Private_Members
        UdpClient udpListener = null;
        UdpClient udpClient = null;
        Thread udpListenThread = null;
        /// <summary>
        /// Receive overwrites this with each datagram's sender, and the server's SendData reuses
        /// its address.
        /// </summary>
        IPEndPoint m_RemoteUdpIpEndPoint = new IPEndPoint(IPAddress.Any, DEFAULT_UDP_SERVER_PORT);
        IPEndPoint m_serverEndPoint = null;
        /// <summary>
        /// Checked only between receives, so a loop notices it only after its blocking Receive
        /// returns or throws.
        /// </summary>
        private bool KeepRunning = true;
        private ASCIIEncoding ASCIIEncoder = new ASCIIEncoding();


        /// <summary>
        /// The server's SendData needs this, because until a datagram arrives there is no peer
        /// address to reply to.
        /// </summary>
        bool m_bAtLeastOneClientConnected = false;
        /// <summary>
        /// In server mode this is set on the listener thread, so it can still read false just after
        /// Start returns.
        /// </summary>
        bool m_bConnectionFailed = false;
        UdpPurposes m_Purpose;

        #endregion
        public UdpConnection(UdpPurposes purpose)
        {
            m_Purpose = purpose;
        }
        
        /// <summary>
        /// The server endpoint is built from the current Ip and UdpServerPort, so set those before
        /// calling.
        /// </summary>
        public void Start(Action<UdpConnection, UdpClient, byte[]> RcvMethod)
        {
            Start(RcvMethod, null);
        }

        /// <summary>
        /// An explicit endpoint overwrites Ip and UdpServerPort, so a server started this way binds
        /// that endpoint's port.
        /// </summary>
        public void Start(Action<UdpConnection, UdpClient, byte[]> RcvMethod, IPEndPoint serverEndPoint)
        {
            if (serverEndPoint == null)
            {
                m_serverEndPoint = new IPEndPoint(this.Ip, UdpServerPort);
            }
            else
            {
                this.Ip = serverEndPoint.Address;
                this.UdpServerPort = serverEndPoint.Port;
                m_serverEndPoint = serverEndPoint;
            }

            StartConnection(RcvMethod);            
        }

        private void StartConnection(Action<UdpConnection, UdpClient, byte[]> RcvMethod)
        {
            m_bConnectionFailed = false;
            KeepRunning = true;
            // Events accumulate handlers, so calling Start twice with the same method runs it
            // twice per datagram.
            OnReceiveMessageEvent += RcvMethod;

            switch (m_Purpose)
            {
                case UdpPurposes.UdpServer:
                    {
                        StartUdpServer();
                    }break;

                case UdpPurposes.UdpClient:
                    {
                        StartUdpClient();
                    }break;
            }
        }

        private void StartUdpServer()
        {
            // Binding happens inside the thread, so Start returns before the port is bound.
            this.udpListenThread = new Thread(new ThreadStart(ListenForUdpClients));
            this.udpListenThread.IsBackground = true;
            this.udpListenThread.Start();
        }

        private void StartUdpClient()
        {
            // The client always binds loopback, whatever Ip holds.
            IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), this.UdpClientPort);

            try
            {
                this.udpClient = new UdpClient(clientEndPoint);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                m_bConnectionFailed = true;
                return;
            }

            this.m_RemoteUdpIpEndPoint = clientEndPoint;
            Thread thread = new Thread(new ParameterizedThreadStart(HandleUdpComm));
            thread.IsBackground = true;
            thread.Start(this.udpClient);
        }

        private void ListenForUdpClients()
        {
            try
            {
                udpListener = new UdpClient(this.UdpServerPort);
            }
            catch (Exception ex)
            {
                // The port is taken. This runs on its own thread, so the failure is flagged here.
                Console.WriteLine(ex);
                m_bConnectionFailed = true;
                return;
            }
            // Receive returns a new array, so handlers get one sized to the datagram rather than
            // these 4096 bytes.
            byte[] rcvBuffer = new byte[1024 * 4];

            while (this.KeepRunning)
            {
                try
                {
                    rcvBuffer = udpListener.Receive(ref m_RemoteUdpIpEndPoint);
                    m_bAtLeastOneClientConnected = true;
                }
                catch (Exception ex)
                {
                    // The loop keeps listening after an error and ends only once KeepRunning is
                    // false.
                    m_bAtLeastOneClientConnected = false;
                    ReportDisconnect(null);
                    Console.WriteLine(ex);
                    continue;
                }
                
                if (OnReceiveMessageEvent != null)
                {
                    // Handlers run on this background thread.
                    OnReceiveMessageEvent(this, null, rcvBuffer);
                }
            }
        }

        private void ReportDisconnect(UdpClient client)
        {
            if (OnReceiveMessageEvent != null)
            {
                // Three zeroed bytes are the failure marker passed to handlers.
                byte[] rcvBuffer = new byte[3];
                OnReceiveMessageEvent(this, client, rcvBuffer);
            }
        }

        /// <summary>
        /// The loop ends on the first receive error, including the one Stop causes by closing the
        /// socket.
        /// </summary>
        private void HandleUdpComm(object client)
        {
            UdpClient receivingClient = (UdpClient)client;
            byte[] rcvBuffer = new byte[1024 * 4];

            while (this.KeepRunning)
            {
                try
                {
                    rcvBuffer = udpClient.Receive(ref m_RemoteUdpIpEndPoint);
                }
                catch 
                {
                    ReportDisconnect(null);
                    break;
                }

                if (OnReceiveMessageEvent != null)
                {
                    OnReceiveMessageEvent(this, null, rcvBuffer);
                }
            }

            if (receivingClient != null)
            {
                receivingClient.Close();
            }
        }

        /// <summary>
        /// Sends one ICMP echo with a 32-byte payload and a 120 ms timeout to the last remote
        /// address; returns the round trip in milliseconds, or -1 when the echo does not succeed.
        /// </summary>
        private long Ping()
        {
            // TEST ECHO
            using (Ping ping = new Ping())
            {
                var options = new PingOptions();
                options.DontFragment = true;
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                var buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 120;
                PingReply reply = ping.Send(this.m_RemoteUdpIpEndPoint.Address, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    return reply.RoundtripTime;
                }
            }
            return -1;
        }

        public void SendData(byte Code)
        {
            byte[] bytes = new byte[1];
            bytes[0] = Code;
            SendData(bytes);
        }

        public void SendData(string strMsg)
        {
            // An empty string sends no datagram at all.
            if (strMsg == "")
            {
                return;
            }
            // ASCIIEncoding replaces each character outside ASCII with '?'.
            Byte[] byteArray = ASCIIEncoder.GetBytes(strMsg);
            SendData(byteArray);
        }

        public void SendData(byte[] buffer)
        {
            // Before Start binds a socket, or after Stop, data is dropped without error.
            if (this.udpListener == null && this.udpClient == null)
            {
                return;
            }

            // A UDP socket can send once it is bound; it counts as connected only after Connect.
            if (this.udpListener != null && this.udpListener.Client.IsBound && true == m_bAtLeastOneClientConnected)
            {
                m_RemoteUdpIpEndPoint.Port = UdpClientPort;

                udpListener.Client.SendTo(buffer,m_RemoteUdpIpEndPoint);              
            }
            else if (this.udpClient != null && this.udpClient.Client.IsBound)
            {                
                // The client sends to the server endpoint that Start stored.
                udpClient.Client.SendTo(buffer, this.m_serverEndPoint);
            }
        }

        /// <summary>
        /// Handlers stay subscribed, so a later Start adds another subscription on top.
        /// </summary>
        public void Stop()
        {
            this.KeepRunning = false;
            if (this.udpListener != null)
            {
                this.udpListener.Close();
            }
            if (this.udpClient != null)
            {
                this.udpClient.Close();
            }

            // With both fields null, SendData drops later sends and Start can create new sockets.
            this.udpListener = null;
            this.udpClient = null;
        }
    }
}
