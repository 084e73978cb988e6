/*
 * Runs a caller's work on a thread-pool task behind a modal progress dialog, then disposes the
 * form. Progress setters may be called from any thread. They store scaled values in fields and
 * marshal the bar and label updates to the UI thread with BeginInvoke. The dialog stays up until
 * the work calls CloseDialog from its finally block. Closing it earlier, once the user confirms,
 * signals CancelToken and reopens the dialog until the work ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Bravibex.Properties;

namespace Bravibex.Forms
{
    public partial class FormProgress : Form
    {
        /// <summary>
        /// Factor applied to Max, Value and Increment before they reach the bar.
        /// </summary>
        private const int ProgressMultiplikator = 100;
        private string headline;
        private string progressline;
        private string progressInfoLine;
        private int progressMax;
        private int progressValue;

        private string cancelMessage;
        /// <summary>
        /// True while the work may run; it makes closing ask for confirmation.
        /// </summary>
        private bool cancel;

        // Für ShowMessageBox:
        private string message;
        private string caption;
        private MessageBoxButtons buttons;
        private MessageBoxIcon icon;
        private DialogResult dialogResult;
        /// <summary>
        /// Cancelled once the user confirms closing; the work must check CancelToken itself to stop
        /// early.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;

        public delegate void function();

        public FormProgress()
        {
            InitializeComponent();
            buttonCancel.Hide();
            cancelMessage = BasicResource.Str_CancelProcess;
            Max = ProgressMultiplikator;
            cancelTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Setting Max resets the value to 0. The getter returns the scaled bar maximum, so Max = 5
        /// reads back as 500.
        /// </summary>
        public int Max
        {
            get { return progressBar.Maximum; }
            set
            {
                progressMax = value * ProgressMultiplikator;
                progressValue = 0;
                UpdateProgressBar();
            }
        }

        public int Value
        {
            get { return progressBar.Value; }
            set
            {
                progressValue = value * ProgressMultiplikator;
                UpdateProgressBar();
            }
        }

        /// <summary>
        /// Percent uses a fixed maximum of 10000, so Percent = 42 stores 4200, and values above 100
        /// fill the bar. The getter returns the bar value / 100, or 0 unless the maximum is 10000,
        /// which the constructor's Max = 100 also yields.
        /// </summary>
        public uint Percent
        {
            get
            {
                if (progressMax == 10000)
                {
                    return (uint) progressBar.Value / 100;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                progressMax = 10000;
                progressValue = ((int) value) * ProgressMultiplikator;
                if (value > 100)
                {
                    progressValue = progressMax;
                }

                UpdateProgressBar();
            }
        }

        public string HeadLine
        {
            set
            {
                headline = value;
                UpdateLabels();
            }
        }

        public string Progressline
        {
            set
            {
                // A new progress line clears the info line below it.
                progressInfoLine = "";
                progressline = value;
                UpdateLabels();
            }
        }

        public string ProgressInfoLine
        {
            set
            {
                progressInfoLine = value;
                UpdateLabels();
            }
        }

        public string CancelMessage
        {
            set { cancelMessage = value; }
        }

        public CancellationToken CancelToken
        {
            get { return cancelTokenSource.Token; }
        }

        private void UpdateLabels()
        {
            // BeginInvoke returns at once, and the queued call reads the fields when it runs, so
            // it shows the latest values.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(UpdateLabels));
                return;
            }

            Text = headline;
            label.Text = progressline;
            labelInfo.Text = progressInfoLine;
            Update();
        }

        private void UpdateProgressBar()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(UpdateProgressBar));
                return;
            }

            // Maximum is set before Value, and the value is clamped first, since ProgressBar
            // rejects a value above its maximum.
            progressBar.Maximum = progressMax;
            if (progressValue > progressMax)
            {
                progressValue = progressMax;
            }
            progressBar.Value = progressValue;

            progressBar.Update();
            Update();
        }

        private void ShowMessageBox()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(ShowMessageBox));
                return;
            }
            dialogResult = MessageBox.Show(this, message, caption, buttons, icon);
        }

        public void StartProgress(function func)
        {
            // Makes Progress_Closing ask before the dialog closes while the work runs.
            cancel = true;
            buttonCancel.Show();
            // The handle exists before func starts, so a func that ends at once still closes the
            // dialog through the UI thread instead of disposing it before it is shown.
            CreateHandle();

            var task = Task.Run(() =>
            {
                try
                {
                    func();
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    CloseDialog();
                }
            });

            // Cancel means the user closed the dialog and confirmed.
            if (ShowDialog() == DialogResult.Cancel)
            {
                // Closing destroyed the handle; a new one lets the worker's CloseDialog reach the
                // second dialog however soon func returns.
                CreateHandle();
                cancelTokenSource.Cancel();
                ShowDialog();
            }


            // The worker closes the dialog from its finally block, so it may not have ended yet.
            ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
            if (task.IsFaulted)
            {
                base.Dispose();
                // Rethrows the work's own exception, taken from the task's AggregateException, on
                // the caller's thread.
                throw task.Exception.InnerException;
            }

            // Form.Dispose runs the Dispose override, which also disposes the
            // CancellationTokenSource, so the form is not reusable afterwards.
            base.Dispose();
        }

        /// <summary>
        /// Adds whole units on the Max scale; after Max = 10, each Increment() adds 100 of 1000.
        /// </summary>
        public void Increment(int percentProgress = 1)
        {
            progressValue += percentProgress * ProgressMultiplikator;
            UpdateProgressBar();
        }


        public void ResetProgressValue()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(ResetProgressValue));
                return;
            }
            progressValue = 0;
            // Restores the 10000 maximum that Percent reads.
            Max = ProgressMultiplikator;
            progressBar.Update();
            Update();
        }

        /// <summary>
        /// Meant for the worker thread: the box is queued to the UI thread, and this thread polls
        /// every 200 ms for the answer. On the UI thread the box runs synchronously and the loop is
        /// skipped. Calls share the message fields, so they must not overlap.
        /// </summary>
        public DialogResult ShowMessageBox(string message, string caption,
               MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            this.message = message;
            this.caption = caption;
            this.buttons = buttons;
            this.icon = icon;
            dialogResult = DialogResult.None;

            ShowMessageBox();

            while (dialogResult == DialogResult.None)
            {
                Thread.Sleep(200);
            }

            return dialogResult;
        }

        public void CloseDialog()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(CloseDialog));
                return;
            }

            // Cleared first so that Progress_Closing closes without asking and sets DialogResult
            // OK, which keeps StartProgress out of its cancel branch.
            cancel = false;
            Close();
            DialogResult = DialogResult.OK;
        }


        private void Progress_Load(object sender, EventArgs e)
        {
            // Changes the process-wide current directory to the executable's folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            buttonCancel.Text = BasicResource.Str_Cancel;
        }

        private void Progress_Closing(object sender, FormClosingEventArgs e)
        {
            if (cancel)
            {
                if (MessageBox.Show(this, cancelMessage, BasicResource.Str_Information,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
                {
                    // Answering No keeps the dialog open and the work running.
                    e.Cancel = true;
                }
            }

            if (!cancel)
            {
                DialogResult = DialogResult.OK;
            }
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
