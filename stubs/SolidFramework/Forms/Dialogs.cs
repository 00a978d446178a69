// Stand-in for the SolidFramework SDK (not served): the message box, the file dialogs (over the
// WinForms ones) and the password prompt.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolidFramework.Forms
{
    /// <summary>A small message dialog; its buttons carry the standard texts (OK, Cancel, Yes, No, ...).</summary>
    public class SolidMessageBox : Form
    {
        private readonly IWin32Window owner;
        private CheckBox checkBox;

        public SolidMessageBox(IWin32Window owner)
        {
            this.owner = owner;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            Buttons = MessageBoxButtons.OK;
        }

        public string Content { get; set; }

        public MessageBoxButtons Buttons { get; set; }

        public MessageBoxIcon MessageIcon { get; set; }

        public string CheckBoxText { get; set; }

        public bool CheckBoxChecked
        {
            get { return checkBox != null && checkBox.Checked; }
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (SolidMessageBox box = new SolidMessageBox(owner))
            {
                box.Content = text;
                box.Text = caption;
                box.Buttons = buttons;
                box.MessageIcon = icon;
                return box.Execute();
            }
        }

        public DialogResult Execute()
        {
            Controls.Clear();
            int left = 12;
            Icon icon = GetIcon(MessageIcon);
            if (icon != null)
            {
                Controls.Add(new PictureBox { Image = icon.ToBitmap(), Location = new Point(12, 12), Size = new Size(32, 32) });
                left = 56;
            }

            Size textSize = TextRenderer.MeasureText(Content ?? "", Font, new Size(400, 0), TextFormatFlags.WordBreak);
            Label label = new Label { Text = Content, Location = new Point(left, 12), Size = new Size(textSize.Width + 4, textSize.Height + 4) };
            Controls.Add(label);
            int bottom = Math.Max(label.Bottom, 44) + 12;
            if (!string.IsNullOrEmpty(CheckBoxText))
            {
                checkBox = new CheckBox { Text = CheckBoxText, Location = new Point(left, bottom), AutoSize = true };
                Controls.Add(checkBox);
                bottom += 30;
            }

            DialogResult[] results = GetResults(Buttons);
            int width = Math.Max(label.Right + 12, results.Length * 86 + 18);
            ClientSize = new Size(width, bottom + 38);
            for (int i = 0; i < results.Length; i++)
            {
                Button button = new Button { Text = results[i].ToString(), DialogResult = results[i], Size = new Size(80, 26) };
                button.Location = new Point(width - (results.Length - i) * 86 - 6, bottom);
                Controls.Add(button);
                if (i == 0)
                    AcceptButton = button;
                if (results[i] == DialogResult.Cancel || results.Length == 1)
                    CancelButton = button;
            }

            return ShowDialog(owner);
        }

        private static DialogResult[] GetResults(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                default: return new[] { DialogResult.OK };
            }
        }

        private static Icon GetIcon(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                case MessageBoxIcon.Warning: return SystemIcons.Warning;
                case MessageBoxIcon.Information: return SystemIcons.Information;
                default: return null;
            }
        }
    }

    /// <summary>The members both file dialogs share, over a WinForms file dialog.</summary>
    public abstract class SolidFileDialog
    {
        private readonly IWin32Window owner;
        protected readonly FileDialog dialog;

        protected SolidFileDialog(IWin32Window owner, FileDialog dialog)
        {
            this.owner = owner;
            this.dialog = dialog;
        }

        public string Filter
        {
            get { return dialog.Filter; }
            set { dialog.Filter = value; }
        }

        public int FilterIndex
        {
            get { return dialog.FilterIndex; }
            set { dialog.FilterIndex = value; }
        }

        public string InitialDirectory
        {
            get { return dialog.InitialDirectory; }
            set { dialog.InitialDirectory = value; }
        }

        public string FileName
        {
            get { return dialog.FileName; }
            set { dialog.FileName = value; }
        }

        public string[] FileNames
        {
            get { return dialog.FileNames; }
        }

        public DialogResult ShowDialog()
        {
            return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }
    }

    public class SolidOpenFileDialog : SolidFileDialog
    {
        public SolidOpenFileDialog(IWin32Window owner) : base(owner, new OpenFileDialog())
        {
        }

        public bool Multiselect
        {
            get { return ((OpenFileDialog)dialog).Multiselect; }
            set { ((OpenFileDialog)dialog).Multiselect = value; }
        }
    }

    public class SolidSaveFileDialog : SolidFileDialog
    {
        public SolidSaveFileDialog(IWin32Window owner) : base(owner, new SaveFileDialog())
        {
        }
    }

    /// <summary>Asks for the password of a protected file.</summary>
    public class PasswordForm : Form
    {
        private readonly Label promptLabel;
        private readonly TextBox passwordBox;

        public PasswordForm(string fileName)
        {
            Text = "Password";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 118);
            Controls.Add(new Label { Text = fileName, Location = new Point(12, 12), Size = new Size(296, 18), AutoEllipsis = true });
            promptLabel = new Label { Text = "Password:", Location = new Point(12, 36), Size = new Size(296, 18) };
            passwordBox = new TextBox { Name = "Password", UseSystemPasswordChar = true, Location = new Point(12, 56), Size = new Size(296, 20) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(142, 84), Size = new Size(80, 26) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(228, 84), Size = new Size(80, 26) };
            Controls.AddRange(new Control[] { promptLabel, passwordBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string Prompt
        {
            get { return promptLabel.Text; }
            set { promptLabel.Text = value; }
        }

        public string Password
        {
            get { return passwordBox.Text; }
        }
    }
}
