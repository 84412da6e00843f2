using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace MisaDex.Tests
{
    static class TestHelpers
    {
        public static string NewTempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "MisaDexTest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Points Settings at a new empty folder and empties its lists.
        /// </summary>
        public static string UseTempSettingsFolder()
        {
            string dir = NewTempFolder();
            Settings.strMisaDexFilePath = dir;
            Settings.strMisaDexFilesFolderPath = dir + @"\Files\";
            Settings.strUpdateBatchFileNamePath = dir + @"\Update_MisaDex.bat";
            Settings.RecentMuds.Clear();
            Settings.AllMuds.Clear();
            Settings.Aliases.Clear();
            Settings.Actions.Clear();
            return dir;
        }

        /// <summary>
        /// Pumps this thread's messages until the condition holds or the time is up.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A TcpConnection server starts listening on a thread of its own.
        /// </summary>
        public static bool WaitForTcpListener(int port)
        {
            return WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port));
        }
    }
}
