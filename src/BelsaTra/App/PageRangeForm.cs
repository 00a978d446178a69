/*
 * A modal dialog that returns all pages, a parsed page range, or a request to use the marked area.
 * The caller sets Model before showing it. OnLoad uses Model's PageSelections to decide whether
 * the area choice appears, and OK checks a typed range against Model's page count. After OK,
 * PageRange is null unless "Pages:" was checked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolidFramework.Model.Pdf.Pages;

namespace BelsaTra.App
{
    /// <summary>Asks which pages to convert: all, a range, or the marked area.</summary>
    public class PageRangeForm : Form
    {
        private readonly RadioButton allPages = new RadioButton();
        private readonly RadioButton pages = new RadioButton();
        private readonly TextBox rangeText = new TextBox();
        private readonly RadioButton selectedArea = new RadioButton();
        /// <summary>
        /// Set only in OnLoad, so UseSelectedArea stays false until the form has loaded.
        /// </summary>
        private bool areaOffered;

        public PageRangeForm()
        {
            Name = "PageRangeForm";
            Text = "Page Range";
            ClientSize = new Size(320, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            Setup(allPages, "RadioAllPages", "All pages", 12, 12, 200);
            Setup(pages, "RadioPages", "Pages:", 12, 40, 80);
            Setup(rangeText, "TextPageRange", "", 100, 40, 200);
            Setup(selectedArea, "RadioSelectedArea", "Use selected area", 12, 68, 200);
            allPages.Checked = true;
            // Typing a range checks its radio button, so the typed text is what gets used.
            rangeText.TextChanged += (sender, e) => pages.Checked = true;

            Button ok = new Button();
            Setup(ok, "ButtonOK", "OK", 140, 112, 80);
            // The OK button has no DialogResult; Ok_Click sets one only after validation, so a bad
            // range keeps the dialog open.
            ok.Click += Ok_Click;
            Button cancel = new Button();
            Setup(cancel, "ButtonCancel", "Cancel", 228, 112, 80);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public PagesModel Model { get; set; }

        /// <summary>The pages chosen; null for all pages.</summary>
        public SolidFramework.PageRange PageRange { get; private set; }

        public bool UseSelectedArea
        {
            get { return areaOffered && selectedArea.Checked; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The area choice is only offered when the document has marked areas.
            areaOffered = Model != null && Model.PageSelections != null && Model.PageSelections.Count > 0;
            selectedArea.Visible = areaOffered;
            // When the area choice is offered it becomes the default instead of "All pages".
            selectedArea.Checked = areaOffered;
        }

        private void Setup(Control control, string name, string text, int x, int y, int width)
        {
            control.Name = name;
            control.Text = text;
            // Every control is 24 pixels high; x, y and width are client-area pixels.
            control.SetBounds(x, y, width, 24);
            Controls.Add(control);
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            SolidFramework.PageRange range = null;
            if (pages.Checked)
            {
                // Refused if the text does not parse or, when Model is set, selects no page of the
                // document. Without a Model only the parse is checked.
                if (!SolidFramework.PageRange.TryParse(rangeText.Text, out range)
                    || (Model != null && range.GetPages(Model.Count).Length == 0))
                {
                    SolidFramework.Forms.SolidMessageBox.Show(this, "\"" + rangeText.Text + "\" is not a valid page range for this document.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    rangeText.Focus();
                    return;
                }
            }
            // When "Pages:" is not checked the range stays null, including when the area is
            // chosen.
            PageRange = range;
            DialogResult = DialogResult.OK;
        }
    }
}
