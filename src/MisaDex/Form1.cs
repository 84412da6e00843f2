/*
 * Main window: Form1_Load reads Settings, moves and sizes the window from the saved values, and
 * starts an update check if CheckUpdateOnStartup is set. Form1_FormClosing writes the current
 * bounds back, saves Settings and stops any open update connection. The constructor creates the
 * AutoUpdater that both handlers use, and that UpdateForm reaches through Updater. AddKeyToMenu
 * and RemoveKeyFromMenu may be called from other threads, so each moves itself onto the UI thread
 * before it touches menuStrip1.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MisaDex
{
    public partial class Form1 : Form
    {
        public AutoUpdater Updater;

        private delegate void AddKeyToMenuDelegate(ToolStripMenuItem item);
        private delegate void RemoveKeyFromMenuDelegate(string key);

        public Form1()
        {
            InitializeComponent();
            Updater = new AutoUpdater(this);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Settings.Load();

            // A -1 in either coordinate leaves the form's default placement; Manual is needed so
            // the default start position does not override the Location set here.
            if (Settings.WindowLeft != -1 && Settings.WindowTop != -1)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(Settings.WindowLeft, Settings.WindowTop);
            }
            if (Settings.WindowWid != -1 && Settings.WindowHgt != -1)
            {
                Size = new Size(Settings.WindowWid, Settings.WindowHgt);
            }

            // The handle exists by now, so the updater's thread can Invoke on this form.
            if (Settings.CheckUpdateOnStartup)
            {
                Updater.CheckForUpdates();
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The bounds are read while the window still exists, so the next Form1_Load gets them
            // back, as Form1Tests checks.
            Settings.WindowLeft = Left;
            Settings.WindowTop = Top;
            Settings.WindowWid = Width;
            Settings.WindowHgt = Height;
            Settings.Save();

            // An open update connection would otherwise report its end to this closed form.
            if (Updater.fileServerConnection != null)
            {
                Updater.fileServerConnection.Stop();
            }
        }

        /// <summary>
        /// Called from the updater's thread too, so the change is made on the UI thread.
        /// </summary>
        public void AddKeyToMenu(ToolStripMenuItem item)
        {
            // On another thread, Invoke calls this same method again on the UI thread and waits
            // for it; the return keeps the calling thread away from menuStrip1.
            if (InvokeRequired)
            {
                Invoke(new AddKeyToMenuDelegate(AddKeyToMenu), new object[] { item });
                return;
            }
            menuStrip1.Items.Add(item);
        }

        public void RemoveKeyFromMenu(string key)
        {
            if (InvokeRequired)
            {
                Invoke(new RemoveKeyFromMenuDelegate(RemoveKeyFromMenu), new object[] { key });
                return;
            }
            // RemoveByKey matches the item's Name, not its Text.
            menuStrip1.Items.RemoveByKey(key);
        }

        public ToolStripItem[] FindMenuItems(string key)
        {
            // Passing false searches only the top-level items, not their drop-downs; if nothing
            // matches, the result is an empty array.
            return menuStrip1.Items.Find(key, false);
        }
    }
}
