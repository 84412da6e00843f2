using System;
using System.Windows.Forms;

namespace MisaDex
{
    /// <summary>
    /// The download dialog that AutoUpdater opens; it runs on the UI thread, where AutoUpdater
    /// handles the server's messages.
    /// </summary>
    public partial class UpdateForm : Form
    {
        Form1 MainForm;

        public UpdateForm(Form1 form)
        {
            InitializeComponent();
            MainForm = form;
        }

        public void UpdateProgress(long nCurrentBytes, long nTotalBytes)
        {
            progressBar1.Maximum = (int)nTotalBytes;
            progressBar1.Value = (int)nCurrentBytes;
        }

        public void CompleteUpdate()
        {
            Close();
            MainForm.Updater.UpdateComplete();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            MainForm.Updater.CancelUpdate();
            Close();
        }
    }
}
