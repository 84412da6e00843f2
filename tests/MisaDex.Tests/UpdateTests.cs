/*
 * Tests the update check and the chunked download by driving the real form's updater against an
 * UpdateServer that serves a temporary folder on a free loopback port. The constructor disables
 * the startup check, starts the server, waits for its listener and then shows the form; Dispose
 * closes the form before stopping the server. Each test places, changes or leaves out an exe in
 * the served folder and runs a check. It then inspects menu items found by key, the updater's
 * connection field and, for downloads, the file written under the settings folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Stubs;
using Xunit;

namespace MisaDex.Tests
{
    /// <summary>
    /// The update check and download through the real Form1 and AutoUpdater, against the
    /// stand-in update server on a free loopback port.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these initializers give each test its own
        /// served folder, settings folder and port.
        /// </summary>
        string served = TestHelpers.NewTempFolder();
        string settingsDir = TestHelpers.UseTempSettingsFolder();
        int port = TestHelpers.FreePort();
        UpdateServer server;
        Form1 form;

        public UpdateTests()
        {
            // This is set before Form1 is created, so the only checks that reach the server are
            // the ones each test starts itself.
            Settings.CheckUpdateOnStartup = false;
            server = new UpdateServer(served, port);
            server.Start();
            // The form is created only after the listener accepts connections, so a check cannot
            // race the server's startup.
            Assert.True(TestHelpers.WaitForTcpListener(port));
            form = new Form1();
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            server.Stop();
        }

        bool HasItem(string key)
        {
            return form.FindMenuItems(key).Length > 0;
        }

        /// <summary>
        /// The predicate is never true, so WaitFor just pumps messages for the full second. The
        /// absence of the transient UpdateCheck item then shows that the check has finished.
        /// </summary>
        void CheckForUpdates()
        {
            form.Updater.CheckForUpdates(new IPEndPoint(IPAddress.Loopback, port));
            // On loopback the whole check takes a few milliseconds: pump messages for a second.
            TestHelpers.WaitFor(() => false, 1000);
            Assert.False(HasItem("UpdateCheck"));
        }

        [Fact]
        public void SameExeServedIsUpToDate()
        {
            File.Copy(Assembly.GetEntryAssembly().Location, Path.Combine(served, "MisaDex.exe"));
            CheckForUpdates();
            Assert.False(HasItem("UpdateCheckAvailable"));
            // An up-to-date result must leave no connection to the server open.
            Assert.Null(form.Updater.fileServerConnection);
        }

        [Fact]
        public void MissingExeIsNotFound()
        {
            CheckForUpdates();
            Assert.False(HasItem("UpdateCheckAvailable"));
            Assert.Null(form.Updater.fileServerConnection);
        }

        [Fact]
        public void ChangedExeShowsTheYellowUpdateItem()
        {
            // Three bytes can never match the running exe, so the check must report an update.
            File.WriteAllBytes(Path.Combine(served, "MisaDex.exe"), new byte[] { 1, 2, 3 });
            CheckForUpdates();
            ToolStripItem item = form.FindMenuItems("UpdateCheckAvailable").Single();
            Assert.Equal("   Update available, click to update.", item.Text);
            Assert.Equal(System.Drawing.Color.Yellow, item.BackColor);
        }

        [Fact]
        public void RefusedOrUnresolvedConnectionShowsCouldNotConnectForTenSeconds()
        {
            // A newly picked free port has no listener, so the connection is refused. The three
            // waits pin the message's lifetime: it is shown, it is still shown after 9 s, and it
            // is gone within 3 s more, about ten seconds in all.
            form.Updater.CheckForUpdates(new IPEndPoint(IPAddress.Loopback, TestHelpers.FreePort()));
            Assert.True(TestHelpers.WaitFor(() => HasItem("UpdateCheckCouldNotConnect")));
            Assert.False(TestHelpers.WaitFor(() => !HasItem("UpdateCheckCouldNotConnect"), 9000));
            Assert.True(TestHelpers.WaitFor(() => !HasItem("UpdateCheckCouldNotConnect"), 3000));

            // A host in the reserved .example domain does not resolve. This exercises the overload
            // that reads the host from Settings; the connection field must also be cleared.
            Settings.UpdateHost = "update-server.example";
            form.Updater.CheckForUpdates();
            Assert.True(TestHelpers.WaitFor(() => HasItem("UpdateCheckCouldNotConnect")));
            Assert.True(TestHelpers.WaitFor(() => form.Updater.fileServerConnection == null));
            Assert.True(TestHelpers.WaitFor(() => !HasItem("UpdateCheckCouldNotConnect"), 12000));
        }

        [Fact]
        public void ClickOnUpdateItemDownloadsTheFileInChunks()
        {
            // Three full chunks plus 500 bytes force a final partial chunk, and seed 1 keeps the
            // content repeatable.
            byte[] exe = new byte[3 * UpdateServer.CHUNK_SIZE + 500];
            new Random(1).NextBytes(exe);
            File.WriteAllBytes(Path.Combine(served, "MisaDex.exe"), exe);
            CheckForUpdates();

            // Returns when the download has closed the dialog.
            form.FindMenuItems("UpdateCheckAvailable").Single().PerformClick();

            // UpdateComplete hands a .bat to the shell two seconds on when this file is still there.
            string downloaded = Path.Combine(settingsDir, "Files", "MisaDex.exe");
            byte[] landed = File.ReadAllBytes(downloaded);
            File.Delete(downloaded);
            Assert.Equal(exe, landed);

            // updateForm is private, so reflection fetches the dialog. Its progress bar must end
            // with both Maximum and Value equal to the file length.
            Form dialog = (Form)typeof(AutoUpdater).GetField("updateForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.Updater);
            ProgressBar progress = dialog.Controls.OfType<ProgressBar>().Single();
            Assert.Equal(exe.Length, progress.Maximum);
            Assert.Equal(exe.Length, progress.Value);
            Assert.Null(form.Updater.fileServerConnection);

            // A chunk is whole only with its header: code, space, length, space.
            Assert.Equal(7 + 4000, AutoUpdater.GetRequiredByteCount(Encoding.ASCII.GetBytes("\t 4000 ")));
        }

        [Fact]
        public void CancelSendsFileCancelAndClosesTheConnection()
        {
            // Two thousand chunks keep the download running long enough for the timer to cancel it
            // midway.
            File.WriteAllBytes(Path.Combine(served, "MisaDex.exe"), new byte[2000 * UpdateServer.CHUNK_SIZE]);
            CheckForUpdates();

            // The WinForms timer ticks on the UI thread while the click below blocks in the
            // dialog. Each tick waits for the open dialog and at least one received byte, then
            // stops the timer and clicks Cancel once.
            Timer timer = new Timer { Interval = 1 };
            timer.Tick += delegate
            {
                UpdateForm dialog = Application.OpenForms.OfType<UpdateForm>().FirstOrDefault();
                if (dialog != null && form.Updater.CurrentByteOfFileSend > 0)
                {
                    timer.Stop();
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
                }
            };
            timer.Start();
            form.FindMenuItems("UpdateCheckAvailable").Single().PerformClick();

            // A disabled timer shows that the Cancel branch ran before the click returned.
            Assert.False(timer.Enabled);
            Assert.Null(form.Updater.fileServerConnection);
            // The server may see the cancel message only after the client has closed, hence the
            // wait.
            Assert.True(TestHelpers.WaitFor(() => server.CancelReceived));
            Assert.False(File.Exists(Path.Combine(settingsDir, "Files", "MisaDex.exe")));
        }
    }
}
