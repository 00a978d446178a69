/*
 * Shows recent files as flat buttons under a title. SetFiles rebuilds the buttons from a list of
 * paths. Each click re-raises MRUClicked with the button as sender, so handlers read the path from
 * its Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BelsaTra.App
{
    /// <summary>The start page: a title and a button per recent file.</summary>
    public class StartupControl : UserControl
    {
        private readonly Label title = new Label();
        private readonly FlowLayoutPanel files = new FlowLayoutPanel();

        public StartupControl()
        {
            Name = "StartupControl";
            BackColor = SystemColors.Window;
            title.Name = "LabelTitle";
            title.Text = "Recent files";
            title.Font = new Font(Font.FontFamily, 14f);
            title.Dock = DockStyle.Top;
            title.Height = 40;
            files.Name = "PanelFiles";
            files.Dock = DockStyle.Fill;
            files.FlowDirection = FlowDirection.TopDown;
            files.WrapContents = false;
            files.AutoScroll = true;
            // The list is added before the title, so the top-docked title takes its strip first
            // and the list fills the rest.
            Controls.Add(files);
            Controls.Add(title);
        }

        /// <summary>Raised with the clicked button (Tag: the file's path) as sender.</summary>
        public event EventHandler MRUClicked;

        public void SetFiles(IEnumerable<string> paths)
        {
            // Disposing a child removes it from Controls, so the loop ends once every old button
            // is gone and its handle released.
            while (files.Controls.Count > 0)
            {
                files.Controls[0].Dispose();
            }
            foreach (string path in paths)
            {
                Button button = new Button();
                // Count is read before the add, so buttons are numbered ButtonMRU0, ButtonMRU1 and
                // so on in list order.
                button.Name = "ButtonMRU" + files.Controls.Count;
                // Only the file name is shown; two paths with the same name look alike but keep
                // distinct Tags.
                button.Text = Path.GetFileName(path);
                button.Tag = path;
                button.AutoSize = true;
                button.FlatStyle = FlatStyle.Flat;
                button.Click += (sender, e) =>
                {
                    if (MRUClicked != null)
                    {
                        MRUClicked(sender, e);
                    }
                };
                files.Controls.Add(button);
            }
        }
    }
}
