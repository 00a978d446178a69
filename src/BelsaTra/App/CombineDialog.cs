/*
 * A modal dialog that collects an ordered list of file paths. Add opens a multiselect open-file
 * dialog using Filter and appends the picks, Remove deletes the selected entry, and Up and Down
 * move it one place. FileNames reads the list from top to bottom. OK and Cancel close the dialog
 * with their results. The Options button gets no handler here, so callers attach one through
 * OptionsButton.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelsaTra.App
{
    /// <summary>Asks for the files to combine, in order.</summary>
    public class CombineDialog : Form
    {
        private readonly ListBox list = new ListBox();
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel();

        public CombineDialog()
        {
            Name = "CombineDialog";
            Text = "Combine Files";
            ClientSize = new Size(560, 320);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            list.Name = "ListFiles";
            list.Dock = DockStyle.Fill;
            list.HorizontalScrollbar = true;
            buttons.Name = "PanelButtons";
            buttons.Dock = DockStyle.Right;
            buttons.FlowDirection = FlowDirection.TopDown;
            buttons.Width = 100;

            // The panel flows top-down, so buttons appear on screen in the order they are added
            // here.
            AddButton("ButtonAdd", "Add...", (sender, e) => AddFiles());
            AddButton("ButtonRemove", "Remove", (sender, e) =>
            {
                if (list.SelectedIndex >= 0)
                {
                    list.Items.RemoveAt(list.SelectedIndex);
                }
            });
            AddButton("ButtonUp", "Up", (sender, e) => MoveSelected(-1));
            AddButton("ButtonDown", "Down", (sender, e) => MoveSelected(1));
            // Added without a click handler; callers hook OptionsButton.Click themselves.
            OptionsButton = AddButton("ButtonOptions", "Options...", null);
            // Making it the AcceptButton and giving it a DialogResult lets both Enter and a click
            // close the dialog with OK.
            AcceptButton = AddButton("ButtonOK", "OK", null);
            ((Button)AcceptButton).DialogResult = DialogResult.OK;
            CancelButton = AddButton("ButtonCancel", "Cancel", null);
            ((Button)CancelButton).DialogResult = DialogResult.Cancel;

            // The Fill list is added before the right-docked panel, so the panel claims its edge
            // first and the list takes the space that is left.
            Controls.Add(list);
            Controls.Add(buttons);
        }

        /// <summary>The filter of the Add dialog.</summary>
        public string Filter { get; set; }

        public Button OptionsButton { get; private set; }

        /// <summary>The files in list order.</summary>
        public List<string> FileNames
        {
            get
            {
                // A new list is built on every read, so changing it leaves the dialog's entries
                // unchanged.
                List<string> names = new List<string>();
                foreach (string name in list.Items)
                {
                    names.Add(name);
                }
                return names;
            }
        }

        private Button AddButton(string name, string text, EventHandler click)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Width = 90;
            if (click != null)
            {
                button.Click += click;
            }
            buttons.Controls.Add(button);
            return button;
        }

        private void AddFiles()
        {
            SolidFramework.Forms.SolidOpenFileDialog dlg = new SolidFramework.Forms.SolidOpenFileDialog(this);
            dlg.Multiselect = true;
            // Filter is read each time Add is clicked, so it must be set before the user adds
            // files.
            dlg.Filter = Filter;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Picks are appended after the existing entries, and duplicates are kept.
                list.Items.AddRange(dlg.FileNames);
            }
        }

        private void MoveSelected(int offset)
        {
            int index = list.SelectedIndex;
            // Does nothing when no entry is selected or the move would leave the list. For
            // example, with three items, index 2 and offset +1 gives 3 >= 3.
            if (index < 0 || index + offset < 0 || index + offset >= list.Items.Count)
            {
                return;
            }
            object item = list.Items[index];
            list.Items.RemoveAt(index);
            // The entry is removed and then reinserted. For index 1 and offset -1 it lands at 0,
            // and the old item 0 shifts to 1.
            list.Items.Insert(index + offset, item);
            // Reselecting keeps repeated Up or Down clicks moving the same entry.
            list.SelectedIndex = index + offset;
        }
    }
}
