/*
 * Shows a status window for the configuration and lets the user test the mail settings. When the
 * form is built, EchoConfig puts the assembly version and CPAID into the top label. It then fills
 * the list box with the configuration loading result, whether each of six directories exists, and
 * the mail server and account. It also attaches the handlers of the single background worker. Each
 * click of the test button reruns that worker, which calls Pop3Manager.TestMailConfiguration off
 * the UI thread and writes the returned text under the button.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using QuataDor.Config;
using QuataDor.Service;

namespace QuataDor {
	public partial class MainForm : Form {

        /// <summary>
        /// One worker serves the whole form lifetime; its handlers are attached once in EchoConfig,
        /// so every click reuses them rather than stacking new ones.
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();

		/// <summary>
		/// Initializes a new instance of the <see cref="MainForm"/> class.
		/// </summary>
		public MainForm() {
			InitializeComponent();
			// Runs on the UI thread before the form is shown, so the directory checks and config
			// reads happen once, at construction.
			this.EchoConfig();
		}

        /// <summary>
        /// Echoes the config.
        /// </summary>
        private void EchoConfig() {
            bw.WorkerSupportsCancellation = true;
            bw.WorkerReportsProgress = false;

            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyName assemName = assem.GetName();
            Version ver = assemName.Version;
            this.lblVersion.Text = string.Format("Version: {0}, CPAID: {1}", ver.ToString(), CalreZoConfig.Instance.EbXML.CPAID);

            this.lboxInfos.Items.Clear();

            // loadingInfo is nullable; with no value the whole "> Configuration" section is left
            // out, and only a failed load adds the indented message line.
            if (CalreZoConfig.Instance.loadingInfo.HasValue) {
                this.lboxInfos.Items.Add("> Configuration");
                this.lboxInfos.Items.Add(string.Format("{0}: {1}\r\n", (CalreZoConfig.Instance.loadingInfo.Value.success ? "OK" : "ERROR"), CalreZoConfig.Instance.loadingInfo.Value.fileInfo.Name));
                if (!CalreZoConfig.Instance.loadingInfo.Value.success) {
                    this.lboxInfos.Items.Add(string.Format("  -> {0}\r\n", CalreZoConfig.Instance.loadingInfo.Value.message));
                }
                this.lboxInfos.Items.Add("");
            }

            this.lboxInfos.Items.Add("> Répertoires");
            // Each line starts with OK or ERROR from Directory.Exists at this moment only; the
            // list is not refreshed later. A null or empty path gives false, so a missing setting
            // shows ERROR.
            this.lboxInfos.Items.Add(string.Format("{0}: ToSendDir: {1}\r\n", (System.IO.Directory.Exists(CalreZoConfig.Instance.CalreZo.ToSendDir) ? "OK" : "ERROR"), CalreZoConfig.Instance.CalreZo.ToSendDir));
            this.lboxInfos.Items.Add(string.Format("{0}: SentDir: {1}\r\n", (System.IO.Directory.Exists(CalreZoConfig.Instance.CalreZo.SentDir) ? "OK" : "ERROR"), CalreZoConfig.Instance.CalreZo.SentDir));
            this.lboxInfos.Items.Add(string.Format("{0}: ResponseDir: {1}\r\n", (System.IO.Directory.Exists(CalreZoConfig.Instance.CalreZo.ResponseDir) ? "OK" : "ERROR"), CalreZoConfig.Instance.CalreZo.ResponseDir));
            this.lboxInfos.Items.Add(string.Format("{0}: IncomingDir: {1}\r\n", (System.IO.Directory.Exists(CalreZoConfig.Instance.CalreZo.IncomingDir) ? "OK" : "ERROR"), CalreZoConfig.Instance.CalreZo.IncomingDir));
            this.lboxInfos.Items.Add(string.Format("{0}: ErrorDir: {1}\r\n", (System.IO.Directory.Exists(CalreZoConfig.Instance.CalreZo.ErrorDir) ? "OK" : "ERROR"), CalreZoConfig.Instance.CalreZo.ErrorDir));
            this.lboxInfos.Items.Add(string.Format("{0}: ProcessingDir: {1}\r\n", (System.IO.Directory.Exists(CalreZoConfig.Instance.CalreZo.ProcessingDir) ? "OK" : "ERROR"), CalreZoConfig.Instance.CalreZo.ProcessingDir));

            this.lboxInfos.Items.Add("");
            this.lboxInfos.Items.Add("> E-Mails");
            this.lboxInfos.Items.Add(string.Format("Serveur: {0}:{1}\r\n", CalreZoConfig.Instance.Mail.Host, CalreZoConfig.Instance.Mail.Port));
            this.lboxInfos.Items.Add(string.Format("Compte: {0}\r\n", CalreZoConfig.Instance.Mail.User));

            // Test Mail config
            this.lbMail.Text = "";
            // Local captured by both handlers: DoWork fills it on the worker thread and
            // RunWorkerCompleted reads it back on the UI thread, the only place where the label
            // may be touched.
            string mailResponse = "";
            bw.DoWork += (sender_, e_) => {
                mailResponse = Pop3Manager.Instance.TestMailConfiguration();
            };
            bw.RunWorkerCompleted += (sender_, e_) => {
                this.lbMail.Text = mailResponse;
                this.btTestMail.Enabled = true;
            };
        }

        private void btTestMail_Click(object sender, EventArgs e) {
            // The button is disabled before RunWorkerAsync so a second click cannot start the busy
            // worker, which would throw InvalidOperationException; the completion handler enables
            // it again.
            this.lbMail.Text = "Test mails en cours ...";
            ((Button)sender).Enabled = false;
            bw.RunWorkerAsync();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
            if (bw.IsBusy) {
                bw.CancelAsync();
            }
        }
	}
}
