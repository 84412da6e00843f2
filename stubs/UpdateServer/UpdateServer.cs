// Stand-in for MisaDex's update server, which can't be had here. Written from AutoUpdater's side
// of the protocol on NetworkUtils.TcpConnection; it serves the files of one folder.
// Usage: UpdateServer.exe <folder> [port]   (port 3111 unless given)
using NetworkUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class UpdateServer
    {
        public const int CHUNK_SIZE = 4000;
        public bool CancelReceived = false;

        class Transfer
        {
            public byte[] Bytes;
            public long Acked;
        }

        TcpConnection connection;
        string folder;
        Dictionary<TcpClient, Transfer> transfers = new Dictionary<TcpClient, Transfer>();
        static char[] strMsgStartEndDelimiters = new[] { (char)FileMsgCodes.MSG_START, (char)FileMsgCodes.MSG_END };

        public UpdateServer(string folder, int port)
        {
            this.folder = folder;
            connection = new TcpConnection(Receive, ClientConnected, ClientDisconnected);
            connection.Setup((byte)FileMsgCodes.MSG_START, (byte)FileMsgCodes.MSG_END, (byte)FileMsgCodes.DISCONNECT, (byte)FileMsgCodes.FILE_DATA_INDENTTED);
            connection.TcpPort = port;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 3111;
            new UpdateServer(args[0], port).Start();
            Console.WriteLine("Update server stand-in: serving " + args[0] + " on port " + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            connection.StartServer();
        }

        public void Stop()
        {
            connection.Stop();
        }

        void ClientConnected(TcpConnection conn, TcpClient client, Thread thread)
        {
            Send(client, FileMsgCodes.FILE_SERVER_HELLO, "");
        }

        void ClientDisconnected(TcpConnection conn, TcpClient client)
        {
            lock (transfers) transfers.Remove(client);
        }

        void Send(TcpClient client, FileMsgCodes code, string strArgs)
        {
            connection.Send((char)code + strArgs, client);
        }

        string FilePath(string[] parts, int nStart)
        {
            return Path.Combine(folder, Path.GetFileName(string.Join(" ", parts, nStart, parts.Length - nStart)));
        }

        void Receive(TcpConnection conn, TcpClient client, byte[] message)
        {
            foreach (string strMsg in Encoding.ASCII.GetString(message).Split(strMsgStartEndDelimiters, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = strMsg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Interpret(client, (FileMsgCodes)(byte)parts[0][0], parts);
            }
        }

        void Interpret(TcpClient client, FileMsgCodes code, string[] parts)
        {
            switch (code)
            {
                case FileMsgCodes.FILE_MD5: // FILE_MD5 <md5> <name>
                    string path = FilePath(parts, 2);
                    if (!File.Exists(path))
                        Send(client, FileMsgCodes.FILE_NOT_FOUND, "");
                    else if (MD5Of(path) == parts[1])
                        Send(client, FileMsgCodes.FILE_UP_TO_DATE, "");
                    else
                        Send(client, FileMsgCodes.FILE_UPDATE_AVAILABLE, "");
                    break;

                case FileMsgCodes.FILE_REQ: // FILE_REQ <version> <name>
                    path = FilePath(parts, 2);
                    if (!File.Exists(path))
                    {
                        Send(client, FileMsgCodes.FILE_NOT_FOUND, "");
                        break;
                    }
                    Transfer transfer = new Transfer { Bytes = File.ReadAllBytes(path) };
                    lock (transfers) transfers[client] = transfer;
                    Send(client, FileMsgCodes.FILE_START, " " + transfer.Bytes.Length + " " + Path.GetFileName(path));
                    break;

                case FileMsgCodes.FILE_DATA_ACK: // FILE_DATA_ACK <version> <count> <name>
                    SendNextChunk(client, long.Parse(parts[2]));
                    break;

                case FileMsgCodes.FILE_CANCEL:
                    CancelReceived = true;
                    lock (transfers) transfers.Remove(client);
                    Console.WriteLine("Transfer cancelled by the client.");
                    break;
            }
        }

        // A chunk goes unframed: FILE_DATA_INDENTTED, a space, its length, a space, its bytes.
        void SendNextChunk(TcpClient client, long nAcked)
        {
            Transfer transfer;
            lock (transfers)
            {
                if (!transfers.TryGetValue(client, out transfer))
                    return;
                transfer.Acked += nAcked;
            }
            int nBytes = (int)Math.Min(CHUNK_SIZE, transfer.Bytes.Length - transfer.Acked);
            if (nBytes <= 0)
                return;

            byte[] header = Encoding.ASCII.GetBytes((char)FileMsgCodes.FILE_DATA_INDENTTED + " " + nBytes + " ");
            byte[] chunk = new byte[header.Length + nBytes];
            Buffer.BlockCopy(header, 0, chunk, 0, header.Length);
            Buffer.BlockCopy(transfer.Bytes, (int)transfer.Acked, chunk, header.Length, nBytes);
            connection.SendRaw(chunk, client);
        }

        static string MD5Of(string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path)));
            }
        }
    }
}
