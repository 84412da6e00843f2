/*
 * Checks a remote file server for a newer copy of the running executable, downloads it and swaps
 * it in through a batch script. CheckForUpdates opens a TcpConnection on a background thread, and
 * incoming buffers are marshalled to the UI thread by RcvFileServerMessage, then split by
 * HandleFileServerMessage into framed text commands or length-prefixed raw data chunks. A server
 * hello makes the client send the running file's MD5. The reply either closes the connection or
 * adds a menu item whose click requests the file and opens UpdateForm. Chunks build up in
 * ReceivingFileFromHost and each is acknowledged; when the file is done the connection closes and
 * the form is notified, and UpdateComplete then runs the replacement script and exits.
 * fileServerConnection is the shared session state: while it is non-null, a new check does
 * nothing.
 */
using NetworkUtils;
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows.Forms;

namespace MisaDex
{
    public class AutoUpdater
    {
        /// <summary>
        /// Non-null while a session with the update server is open; CloseFileServerConnection stops
        /// it and sets it back to null so a later check can connect again.
        /// </summary>
        public TcpConnection fileServerConnection;
        Thread updateThread = null;

        Form1 MainForm;
        UpdateForm updateForm;

        /// <summary>
        /// Splits one framed text message into its space-separated fields.
        /// </summary>
        static char[] strSpaceDelimiter = new [] { ' ' };
        /// <summary>
        /// Splits a decoded buffer into separate messages by removing the start and end frame
        /// bytes.
        /// </summary>
        static char[] strMsgStartEndDelimiters = new[] { (char)FileMsgCodes.MSG_START, (char)FileMsgCodes.MSG_END };

        System.Text.ASCIIEncoding ASCIIEncoder = new System.Text.ASCIIEncoding();

        /// <summary>
        /// Holds the file being received: its names, expected total size and the bytes gathered so
        /// far.
        /// </summary>
        FileReceiving ReceivingFileFromHost = new FileReceiving();
        /// <summary>
        /// Progress counters passed to UpdateForm; both are reset to zero when a file completes or
        /// is cancelled.
        /// </summary>
        public long CurrentByteOfFileSend = 0;
        public long TotalBytesOfFileSend = 0;

        /// <summary>
        /// Registers GetRequiredByteCount once per process, so TcpConnection can ask how many bytes
        /// a buffer needs before it counts as a whole message.
        /// </summary>
        static AutoUpdater()
        {
            TcpConnection.CountRequiredBytes += GetRequiredByteCount;
        }

        public AutoUpdater(Form1 form)             
        {
            this.MainForm = form;
        }

        public void CheckForUpdates()
        {
            CheckForUpdates(null);
        }

        public void RemoveKeyFromMenu(string strKeyName)
        {
            MainForm.RemoveKeyFromMenu(strKeyName);
        }

        /// <summary>
        /// Removes any leftover status items first, then does the connect and menu work on a
        /// background thread so the caller is not blocked while the connection is made.
        /// </summary>
        public void CheckForUpdates(IPEndPoint serverEndPoint)
        {
            RemoveKeyFromMenu("UpdateCheck");
            RemoveKeyFromMenu("UpdateCheckCouldNotConnect");

            updateThread = new Thread(delegate()
            {
                CheckForUpdatesThread(this, serverEndPoint);
            });

            updateThread.IsBackground = true;
            updateThread.Start();

        }
            
        static void CheckForUpdatesThread(AutoUpdater updater, IPEndPoint serverEndPoint)
        {
            // A session is already open, so a second connection is not started.
            if (updater.fileServerConnection != null)
                return;

            System.Windows.Forms.ToolStripMenuItem checkingForUpdatesMenuItem = new System.Windows.Forms.ToolStripMenuItem("   Checking for updates...", null, null, "UpdateCheck");

            updater.MainForm.AddKeyToMenu(checkingForUpdatesMenuItem);

            updater.fileServerConnection = new TcpConnection(updater.RcvFileServerMessage);
            // Gives the connection the frame start and end bytes, the disconnect code and the raw
            // file-data code, so it can recognise message boundaries.
            updater.fileServerConnection.Setup((byte)FileMsgCodes.MSG_START, (byte)FileMsgCodes.MSG_END, (byte)FileMsgCodes.DISCONNECT, (byte)FileMsgCodes.FILE_DATA_INDENTTED);

            if (serverEndPoint == null)
            {
                // A name that does not resolve fails the connection like a refused one.
                updater.fileServerConnection.StartClient(Settings.UpdateHost, 3111);
            }
            else
                updater.fileServerConnection.StartClient(serverEndPoint);

            // On failure the "could not connect" item stays in the menu for ten seconds and is
            // then removed. This sleep runs on the background thread, not the UI thread.
            if (updater.fileServerConnection.ConnectionFailed)
            {
                updater.MainForm.RemoveKeyFromMenu("UpdateCheck");
                checkingForUpdatesMenuItem = new System.Windows.Forms.ToolStripMenuItem("   Could not connect to update server.", null, null, "UpdateCheckCouldNotConnect");
                updater.MainForm.AddKeyToMenu(checkingForUpdatesMenuItem);                
                updater.CloseFileServerConnection();
                System.Threading.Thread.Sleep(10000);
                updater.MainForm.RemoveKeyFromMenu("UpdateCheckCouldNotConnect");
            }
        }

        public void CancelUpdate()
        {
            // If we have a connection, send cancel
            if (fileServerConnection != null)
                SendFileCancel(fileServerConnection);     
        }

        /// <summary>
        /// Does anything only while the "update available" item is present. Removing it first means
        /// a second click does not send another file request.
        /// </summary>
        public void ClickOnUpdateMenuItem(object sender, EventArgs e)
        {
            MainForm.RemoveKeyFromMenu("UpdateCheckCouldNotConnect");

            ToolStripItem[] itemArray = MainForm.FindMenuItems("UpdateCheckAvailable");

            if (itemArray.Length > 0)
            {
                MainForm.RemoveKeyFromMenu("UpdateCheckAvailable");

                // The request is sent before ShowDialog, because ShowDialog does not return until
                // the progress form is closed.
                SendFileServeFileRequest("MisaDex.exe");

                updateForm = new UpdateForm(MainForm);
                updateForm.ShowDialog(MainForm);
            }            
        }

        public void UpdateComplete()
        {
            Thread copyFileThread = new Thread(delegate()
            {
                CompleteUpdateThread();
            });

            copyFileThread.IsBackground = true;
            copyFileThread.Start();
        }

        /// <summary>
        /// The two-second wait comes before anything else. If the downloaded exe is not in the
        /// files folder, no script is written and the application keeps running.
        /// </summary>
        static void CompleteUpdateThread()
        {
            System.Threading.Thread.Sleep(2000);
            
            string strCurPath = Assembly.GetEntryAssembly().Location;
            string strNewPath = Settings.strMisaDexFilesFolderPath + "MisaDex.exe";

            if (!File.Exists(strNewPath))
                return;

            // New style batch file - Copy over self. No temp
            string strBatchText = "";

            // Pinging localhost twice adds a delay of about one second, so this process has exited
            // and released its exe before the del runs.
            strBatchText += "ping 127.0.0.1 -n 2" + Environment.NewLine;
            strBatchText += "del \"" + strCurPath + "\"" + Environment.NewLine;
            // The download is renamed to the running exe's file name inside the files folder and
            // then moved next to the running exe. For example, with a running exe named App.exe,
            // Files\MisaDex.exe becomes Files\App.exe, which is then moved into the exe's own
            // folder.
            strBatchText += "rename \"" + strNewPath + "\" \"" + Path.GetFileName(strCurPath) + "\"" + Environment.NewLine;

            strNewPath = Path.GetDirectoryName(strNewPath) + "\\" + Path.GetFileName(strCurPath);
            strBatchText += "move \"" + strNewPath + "\" \"" + Path.GetDirectoryName(strCurPath) + "\"" + Environment.NewLine;
            strBatchText += "start \"\" \"" + strCurPath + "\"";      // Note the first set of quotes is blank for title

            using (StreamWriter file = new StreamWriter(Settings.strUpdateBatchFileNamePath))
            {
                file.Write(strBatchText);
            }

            ProcessStartInfo info = new ProcessStartInfo(Settings.strUpdateBatchFileNamePath);
            info.CreateNoWindow = true;
            info.UseShellExecute = true;
            // The script runs in the exe's folder; the start line depends on that working
            // directory.
            info.WorkingDirectory = Path.GetDirectoryName(strCurPath); // This is necessary if we want to use "start" 
            Process.Start(info);
            // The app exits straight after starting the script, so the script can delete and
            // replace the exe.
            System.Windows.Forms.Application.Exit();                        
        }

        private void RefreshUpdaterProgress(long nCurrentBytes, long nTotalBytes)
        {
            if (updateForm != null)
                updateForm.UpdateProgress(nCurrentBytes, nTotalBytes);
        }

        private void CompleteUpdaterProgress()
        {
            if (updateForm != null)
                updateForm.CompleteUpdate();
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the running exe can be read. The result is the hex
        /// digest with byte pairs joined by hyphens, such as "AB-CD-...".
        /// </summary>
        protected string GetMD5HashFromFile(string fileName)
        {
            FileStream file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using (System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                byte[] retVal = md5.ComputeHash(file);
                file.Close();
                return BitConverter.ToString(retVal);
            }
        }

        private void ProcessFileServerHello(TcpClient client)
        {
            string strCurPath = Assembly.GetEntryAssembly().Location;
            SendFileMD5(client, strCurPath);
        }
        

        /// <summary>
        /// The message is the MD5 code, a space, the hash, a space and the fixed name
        /// "MisaDex.exe". The name does not come from the filename argument, which only selects the
        /// file to hash.
        /// </summary>
        public void SendFileMD5(TcpClient client, string filename)
        {
            string strMD5 = GetMD5HashFromFile(filename);

            string strMsg = "";

            strMsg += (char)FileMsgCodes.FILE_MD5;
            strMsg += " ";
            strMsg += strMD5;
            strMsg += " ";
            strMsg += "MisaDex.exe";

            fileServerConnection.Send(strMsg, client);
        }

        private void ProcessFileServerUpdateAvailable(TcpClient client)
        {
            RemoveKeyFromMenu("UpdateCheck");

            // The menu item's click handler is ClickOnUpdateMenuItem, which starts the download.
            System.Windows.Forms.ToolStripMenuItem updateAvailableMenuItem = new System.Windows.Forms.ToolStripMenuItem("   Update available, click to update.", null, ClickOnUpdateMenuItem, "UpdateCheckAvailable");
            updateAvailableMenuItem.BackColor = System.Drawing.Color.Yellow;
            MainForm.AddKeyToMenu(updateAvailableMenuItem);
        }

        private void ProcessFileServerUpToDate(TcpClient client)
        {
            RemoveKeyFromMenu("UpdateCheck");
            CloseFileServerConnection(); // Don't need this anymore
        }

        private void ProcessFileNotFound(TcpClient client)
        {
            RemoveKeyFromMenu("UpdateCheck");
            CloseFileServerConnection(); // Don't need this anymore
        }

        /// <summary>
        /// Request format: the request code, the version field "0" and the file name, separated by
        /// single spaces.
        /// </summary>
        private void SendFileServeFileRequest(string filename)
        {

            string strMsg = "";

            strMsg += (char)FileMsgCodes.FILE_REQ;
            strMsg += ' ';
            strMsg += "0"; // Version string
            strMsg += ' ';
            strMsg += filename;

            fileServerConnection.Send(strMsg);
        }

        /// <summary>
        /// Text messages count as complete at their current length. A raw data chunk needs its
        /// header plus the byte count that header declares.
        /// </summary>
        static public int GetRequiredByteCount(byte[] message)
        {
            if (message[0] != (byte)FileMsgCodes.FILE_DATA_INDENTTED)
                return message.Length;

            int nNumBytes = 0;
            int nDataStartByte = 0;
            GetFileDataIndentedByteLength(message, ref nNumBytes, ref nDataStartByte);

            // The chunk's header comes before its data bytes.
            return nDataStartByte + nNumBytes;
        }

        /// <summary>
        /// A chunk is laid out as: code byte, one separator byte, ASCII decimal length, a space,
        /// then the data. For example, code, ' ', '1','2','8', ' ', data gives nDataStartByte 6 and
        /// nNumBytes 128.
        /// </summary>
        static public void GetFileDataIndentedByteLength(byte[] message, ref int nNumBytes, ref int nDataStartByte)
        {
            string strLength = "";

            nDataStartByte = 2;
            while (nDataStartByte < message.Length)
            {
                if (message[nDataStartByte] == (byte)(' '))
                {
                    ++nDataStartByte;
                    break;
                }

                ++nDataStartByte;
            }

            // The length text starts at index 2 and stops just before the space; with
            // nDataStartByte 6, that is 3 characters.
            strLength = System.Text.Encoding.ASCII.GetString(message, 2, nDataStartByte - 3);

            nNumBytes = Int32.Parse(strLength);
        }

        /// <summary>
        /// Ignores chunks until a FILE_START has set a positive total size. Otherwise it adds this
        /// chunk's data to the bytes already received, updates progress and acknowledges how many
        /// bytes it took.
        /// </summary>
        private void ReceiveFileData(TcpConnection conn, byte[] message)
        {
            if (ReceivingFileFromHost.nTotalBytes <= 0)
            {
                return;
            }

            int nNumBytes = 0;
            int nDataStartByte = 0;
            GetFileDataIndentedByteLength(message, ref nNumBytes, ref nDataStartByte);

            // A short chunk is clamped to the bytes actually present, so the acknowledged count
            // matches what was copied.
            if (message.Length - nDataStartByte < nNumBytes)
                nNumBytes = message.Length - nDataStartByte;

            int nOldNumBytes = 0;
            if (ReceivingFileFromHost.FileBytes != null)
                nOldNumBytes = ReceivingFileFromHost.FileBytes.Length;

            // The buffer grows by allocating a new array of old length plus the new data and
            // copying both into it.
            byte[] messageNew = new byte[nOldNumBytes + nNumBytes];
            if (ReceivingFileFromHost.FileBytes != null)
                Buffer.BlockCopy(ReceivingFileFromHost.FileBytes, 0, messageNew, 0, nOldNumBytes);

            Buffer.BlockCopy(message, nDataStartByte, messageNew, nOldNumBytes, nNumBytes);

            ReceivingFileFromHost.FileBytes = messageNew;

            if (messageNew != null)
                CurrentByteOfFileSend = messageNew.Length;

            // Progress and completion handling apply only to the update server connection.
            if (conn == fileServerConnection)
                RefreshUpdaterProgress(CurrentByteOfFileSend, TotalBytesOfFileSend);

            if (ReceivingFileFromHost.CheckFileDone())
            {
                CurrentByteOfFileSend = 0;
                TotalBytesOfFileSend = 0;

                if (conn == fileServerConnection)
                {
                    CloseFileServerConnection();
                    CompleteUpdaterProgress();
                }
            }

            // The acknowledgement reports this chunk's byte count, after any clamping.
            SendFileDataAck(conn, ReceivingFileFromHost.FilenameNoPath, nNumBytes);
        }

        /// <summary>
        /// Rejoins fields with single spaces so file names that contain spaces survive the split.
        /// For example, ["c","100","My","File.exe"] from index 2 gives "My File.exe"; runs of
        /// several spaces become one.
        /// </summary>
        public string BuildStringFromParts(string[] parts, int nStart)
        {
            string strOut = "";

            for (int i = nStart; i < parts.Length; ++i)
            {
                if (i > nStart)
                    strOut += ' ';

                strOut += parts[i];
            }

            return (strOut);
        }


        /// <summary>
        /// Sends the cancel code and, if this is the update server connection, closes it as well.
        /// </summary>
        private void SendFileCancel(TcpConnection conn)
        {
            string strMsg = "";
            strMsg += (char)FileMsgCodes.FILE_CANCEL;

            if (conn != null)
            {
                conn.Send(strMsg);

                if (conn == fileServerConnection)
                    CloseFileServerConnection();
            }
        }

        private void SendFileDone(TcpConnection conn)
        {
            string strMsg = "";
            strMsg += (char)FileMsgCodes.FILE_DONE;
            strMsg += ' ';
            strMsg += "0";


            if (conn != null)
            {
                conn.Send(strMsg);

                if (conn == fileServerConnection)
                    CloseFileServerConnection();
            }
        }

        /// <summary>
        /// Ack format: code, "0", bytes received, file name. An ack of 0 after FILE_START asks the
        /// sender to begin sending data.
        /// </summary>
        private void SendFileDataAck(TcpConnection conn, string filename, int nBytesReceived)
        {
            string strMsg = "";
            strMsg += (char)FileMsgCodes.FILE_DATA_ACK;
            strMsg += ' ';
            strMsg += "0"; // Version string
            strMsg += ' ';
            strMsg += nBytesReceived.ToString();
            strMsg += ' ';
            strMsg += filename;

            if (conn != null)
                conn.Send(strMsg);
        }

        /// <summary>
        /// Callers must hold an open connection, because the field is used here without a null
        /// check.
        /// </summary>
        private void CloseFileServerConnection()
        {
            fileServerConnection.Stop();
            fileServerConnection = null;
        }

        /// <summary>
        /// Handles the first chunk in the buffer. Any bytes beyond that chunk are sent back through
        /// HandleFileServerMessage, so they can be text or another chunk. For example, a header of
        /// 6, a length of 128 and a 140-byte buffer give a 134-byte chunk and a 6-byte remainder.
        /// </summary>
        private void HandleRawFileData(TcpConnection conn, TcpClient client, byte[] message)
        {
            int nNumBytes = 0;
            int nDataStartByte = 0;
            GetFileDataIndentedByteLength(message, ref nNumBytes, ref nDataStartByte);

            bool bMessageContainsMultipleMessages = false;


            if (nNumBytes + nDataStartByte < message.Length)
            {
                bMessageContainsMultipleMessages = true;
            }
            else if (message.Length < nNumBytes + nDataStartByte)
            {
                nNumBytes = message.Length - nDataStartByte;
            }

            // Remove the first header
            byte[] messageRawFile = new byte[nNumBytes + nDataStartByte];
            Buffer.BlockCopy(message, 0, messageRawFile, 0, nNumBytes + nDataStartByte);

            ReceiveFileData(conn, messageRawFile);

            if (bMessageContainsMultipleMessages)
            {
                // Do the remainder recursively
                byte[] messageRemainder = new byte[message.Length - (nNumBytes + nDataStartByte)];
                Buffer.BlockCopy(message, (nNumBytes + nDataStartByte), messageRemainder, 0, message.Length - (nNumBytes + nDataStartByte));

                HandleFileServerMessage(conn, client, messageRemainder);                
            }
        }

        /// <summary>
        /// A true result means the buffer has been handled (or dropped) and must not be parsed as
        /// text. A buffer that starts with neither the raw code nor MSG_START is dropped.
        /// </summary>
        private bool CheckForAndHandleRawFileData(TcpConnection conn, TcpClient client, byte[] message)
        {
            if (message[0] == (byte)FileMsgCodes.FILE_DATA_INDENTTED)
            {
                HandleRawFileData(conn, client, message);
                return true;
            }

            bool bExpectStartHeader = false;

            // Quick test first byte and exist if it doesn't match
            if (message[0] == (byte)FileMsgCodes.MSG_START)
                bExpectStartHeader = true;
            else
                return true;


            // Walks the framed text messages. After a MSG_END, the next byte decides what happens:
            // end of buffer means the whole buffer is text; the raw code splits the buffer there;
            // MSG_START continues the scan. Anything else stops further splits, so the whole
            // buffer is then treated as text.
            for (int i = 1; i < message.Length; ++i)
            {                
                if (message[i] == (byte)FileMsgCodes.MSG_END)
                {
                    if (bExpectStartHeader)
                    {
                        bExpectStartHeader = false;

                        ++i;
                        if (i >= message.Length)
                            return false;

                        // For example, START, 'x', END, raw code... splits at index 3: bytes 0 to
                        // 2 are handled as text and the rest as raw data.
                        if (i < message.Length && message[i] == (byte)FileMsgCodes.FILE_DATA_INDENTTED)
                        {
                            // Send off the message up to here
                            byte[] messageText = new byte[i];
                            Buffer.BlockCopy(message, 0, messageText, 0, i);
                            HandleFileServerMessage(conn, client, messageText);

                            // Send off the rest as raw binary

                            byte[] messageRemainder = new byte[message.Length - i];
                            Buffer.BlockCopy(message, i, messageRemainder, 0, message.Length-i);
                            HandleRawFileData(conn, client, messageRemainder);

                            return true;
                        }
                        else if (message[i] == (byte)FileMsgCodes.MSG_START)
                            bExpectStartHeader = true;
                    }
                }
            }

            return false;
        }

        private delegate void DoRcvFileServerMessageDelegate(TcpConnection conn, TcpClient client, byte[] message);
                

        /// <summary>
        /// Control.Invoke runs the handler on the form's UI thread and blocks the caller until it
        /// finishes, so buffers are handled one at a time and in order.
        /// </summary>
        public void RcvFileServerMessage(TcpConnection conn, TcpClient client, byte[] message)
        {
            DoRcvFileServerMessageDelegate rcvMessage = new DoRcvFileServerMessageDelegate(this.HandleFileServerMessage);
            MainForm.Invoke(rcvMessage, new object[] { conn, client, message });

        }

        private void HandleFileServerMessage(TcpConnection conn, TcpClient client, byte[] message)
        {
            if (CheckForAndHandleRawFileData(conn, client, message))
                return;

            // Separate out all the messages, since sometimes several will come in one packet
            string strMsg = ASCIIEncoder.GetString(message);

            // RemoveEmptyEntries drops the empty strings left between adjacent end and start
            // bytes, so a buffer holding two framed messages yields exactly two strings.
            string[] SplitMessage = strMsg.Split(strMsgStartEndDelimiters, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < SplitMessage.Length; ++i)
            {
                InterpretOneFileServerMessage(conn, client, SplitMessage[i]);
            }
        }

        private void InterpretOneFileServerMessage(TcpConnection conn, TcpClient client, string message)
        {            
            String [] parts = message.Split(strSpaceDelimiter, StringSplitOptions.RemoveEmptyEntries);
            // The message code is the first character of the first field, converted to a byte.
            FileMsgCodes nMessageCode = (FileMsgCodes)(byte)parts[0][0];

            switch (nMessageCode)
            {
                case FileMsgCodes.FILE_SERVER_HELLO:
                    ProcessFileServerHello(client);
                    break;

                case FileMsgCodes.FILE_UPDATE_AVAILABLE:
                    ProcessFileServerUpdateAvailable(client);
                    break;

                case FileMsgCodes.FILE_UP_TO_DATE:
                    ProcessFileServerUpToDate(client);
                    break;

                case FileMsgCodes.FILE_NOT_FOUND:
                    ProcessFileNotFound(client);
                    break;

                case FileMsgCodes.DISCONNECT:
                    if (conn != null)
                    {
                        conn.Stop();
                        conn = null;
                    }
                    break;

                case FileMsgCodes.FILE_START:
                    string filenameNoPath = BuildStringFromParts(parts, 2);
                    string filename = Settings.strMisaDexFilesFolderPath + filenameNoPath;

                    // Connections other than the update server connection skip files that already
                    // exist and reply with FILE_DONE. The update server connection always
                    // downloads, overwriting the local copy.
                    if (conn != fileServerConnection && File.Exists(filename))
                    {
                        // Already have this file, tell server we're done.
                        SendFileDone(conn);
                        return;
                    }

                    ReceivingFileFromHost.FilenameNoPath = filenameNoPath;
                    ReceivingFileFromHost.FilenameWithPath = filename;
                    ReceivingFileFromHost.FileBytes = null;
                    // parts[1] is the total file size and parts[2] onward is the file name. For
                    // example, fields "code 50000 MisaDex.exe" set the total to 50000 and the
                    // target to the files folder plus "MisaDex.exe".
                    ReceivingFileFromHost.nTotalBytes = Int64.Parse(parts[1]);
                    TotalBytesOfFileSend = ReceivingFileFromHost.nTotalBytes;

                    // Send check message to client, so they can send data
                    SendFileDataAck(conn, ReceivingFileFromHost.FilenameNoPath, 0);
                    break;

                case FileMsgCodes.FILE_CANCEL:
                    ReceivingFileFromHost.Clear();
                    CurrentByteOfFileSend = 0;
                    TotalBytesOfFileSend = 0;
                    break;

                // These are codes this side sends, so they are ignored when they arrive.
                case FileMsgCodes.FILE_REQ:
                case FileMsgCodes.FILE_DATA_ACK:
                case FileMsgCodes.FILE_DATA:
                case FileMsgCodes.FILE_DONE:
                case FileMsgCodes.FILE_MD5:
                    // Invalid code for this type of connection -
                    break;
            }
        }

    }
}
