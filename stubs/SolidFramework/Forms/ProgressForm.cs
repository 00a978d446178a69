// Stand-in for the SolidFramework SDK (not served): the modal progress dialog. Its setters may be
// called from any thread; it can also follow the jobs of a JobProcessor until they end.
using System;
using System.Drawing;
using System.Windows.Forms;
using SolidFramework.Services;

namespace SolidFramework.Forms
{
    public class ProgressForm : Form
    {
        private readonly ProgressBar bar;
        private readonly Timer timer;
        private JobProcessor jobs;
        private volatile bool cancelled;
        private volatile bool finished;
        private volatile int maximum = 100;
        private volatile int position;

        public ProgressForm()
        {
            Text = "Progress";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 80);
            bar = new ProgressBar { Location = new Point(12, 12), Size = new Size(336, 22) };
            Button cancel = new Button { Text = "Cancel", Location = new Point(268, 44), Size = new Size(80, 26) };
            cancel.Click += delegate { Cancel(); };
            Controls.Add(bar);
            Controls.Add(cancel);
            CancelButton = cancel;
            timer = new Timer { Interval = 100 };
            timer.Tick += delegate { PollJobs(); };
        }

        /// <summary>The control the dialog is centred on while it shows.</summary>
        public Control DockControl { get; set; }

        public bool Cancelled
        {
            get { return cancelled; }
        }

        public void SetMaximum(int value)
        {
            maximum = value;
            PostState();
        }

        public void SetPosition(int value)
        {
            position = value;
            PostState();
        }

        /// <summary>Closes the dialog (at once, or as soon as it shows).</summary>
        public void Finished()
        {
            finished = true;
            PostState();
        }

        public void SetProgressByMultipleJobs(JobProcessor processor)
        {
            jobs = processor;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (DockControl != null && DockControl.IsHandleCreated && DockControl.Visible)
            {
                Rectangle area = DockControl.RectangleToScreen(DockControl.ClientRectangle);
                Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            }

            if (jobs != null)
            {
                timer.Start();
                PollJobs();
            }

            ApplyState();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            base.OnFormClosed(e);
        }

        private void Cancel()
        {
            cancelled = true;
            if (jobs != null)
                jobs.Cancel();
            DialogResult = DialogResult.Cancel;
        }

        private void PollJobs()
        {
            maximum = jobs.TotalJobs;
            position = jobs.FinishedJobs;
            if (jobs.IsFinished)
                finished = true;
            ApplyState();
        }

        private void PostState()
        {
            if (!IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new MethodInvoker(ApplyState));
            }
            catch (InvalidOperationException)
            {
                // the dialog closed meanwhile
            }
        }

        private void ApplyState()
        {
            if (IsDisposed)
                return;
            bar.Maximum = Math.Max(maximum, 1);
            bar.Value = Math.Max(0, Math.Min(position, bar.Maximum));
            if (finished && Visible && !cancelled)
                DialogResult = DialogResult.OK;
        }
    }
}
