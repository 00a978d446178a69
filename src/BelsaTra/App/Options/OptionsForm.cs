/*
 * Shows the settings in a tabbed dialog: one PropertyGrid tab per visible OptionPanels bit, each
 * bound to a PanelView that exposes only the properties tagged for that page. All tabs edit one
 * clone of OptionsStorage.Current, so nothing changes until OK runs Apply. Apply protects changed
 * passwords, marks the clone modified and installs it as the current settings. The constructor
 * fills ChoiceConverter.Choices first, and the language drop-downs read those lists by property
 * name. Create forwards every argument except capabilities to the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BelsaTra.App.Options
{
    /// <summary>The options dialog: a tab per panel, each a property grid over a copy of the settings.</summary>
    public class OptionsForm : Form
    {
        /// <summary>
        /// Index i names the page for flag 1 &lt;&lt; i, so this order must follow OptionPanels:
        /// "General" is 1 and "Word" is 4096.
        /// </summary>
        private static readonly string[] Titles =
        {
            "General", "Load", "Load (text)", "Images", "PDF/A", "To Word", "To Excel", "To HTML", "Data",
            "Doc to PDF", "Create PDF", "PowerPoint", "Word"
        };

        /// <summary>
        /// The clone is taken at construction; Cancel simply drops it.
        /// </summary>
        private readonly OptionSettings settings = OptionsStorage.Current.Clone();
        private readonly TabControl tabs = new TabControl();

        public static OptionsForm Create(Capabilities capabilities, OptionPanels defaultPanel, OptionPanels visiblePanels, Image featureImage, ICollection<string> ocrLanguages)
        {
            return new OptionsForm(defaultPanel, visiblePanels, featureImage, ocrLanguages);
        }

        private OptionsForm(OptionPanels defaultPanel, OptionPanels visiblePanels, Image featureImage, ICollection<string> ocrLanguages)
        {
            Name = "OptionsForm";
            Text = "Options";
            ClientSize = new Size(860, 460);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            // Choices is static, so each new dialog replaces the lists any earlier dialog
            // registered.
            ChoiceConverter.Choices["LanguageCode"] = GetUILanguages();
            ChoiceConverter.Choices["OcrLanguageID"] = ocrLanguages;

            tabs.Name = "TabPanels";
            tabs.Dock = DockStyle.Fill;
            for (int i = 0; i < Titles.Length; i++)
            {
                // For example, i = 4 gives 16, which is LoadPDFA, titled "PDF/A".
                OptionPanels panel = (OptionPanels)(1 << i);
                // With visiblePanels = Load | PdfToDoc (2 | 32), only "Load" and "To Word" are
                // built; None builds all thirteen tabs.
                if (visiblePanels != OptionPanels.None && (visiblePanels & panel) == 0)
                {
                    continue;
                }
                PropertyGrid grid = new PropertyGrid();
                grid.Name = "Grid" + panel;
                grid.Dock = DockStyle.Fill;
                grid.ToolbarVisible = false;
                grid.HelpVisible = false;
                grid.PropertySort = PropertySort.Alphabetical;
                TabPage page = new TabPage(Titles[i]);
                page.Tag = panel;
                page.Name = "Tab" + panel;
                page.Controls.Add(grid);
                tabs.TabPages.Add(page);
                // The first tab built is selected, then replaced by defaultPanel's tab if that
                // page is visible. defaultPanel must be a single bit to match a tab.
                if (panel == defaultPanel || tabs.TabPages.Count == 1)
                {
                    tabs.SelectedTab = page;
                }
            }
            // Each grid gets its view when its tab comes up: then it shows the current values of
            // settings that are on several tabs (and Mono's grid keeps the view's filter). Mono's grid
            // also drops the view when a modal window disables the dialog, so it gets it back after.
            tabs.SelectedIndexChanged += (sender, e) => ShowPanel();
            // BeginInvoke defers the rebinding until the enable change has been fully handled.
            EnabledChanged += (sender, e) => BeginInvoke(new MethodInvoker(ShowPanel));
            // The handler was attached after a tab was already selected, so that first tab is
            // bound here.
            ShowPanel();

            PictureBox picture = new PictureBox();
            picture.Name = "PictureFeature";
            picture.Dock = DockStyle.Left;
            picture.Image = featureImage;
            // With no image the strip is zero pixels wide. Wider images are capped at 120 pixels
            // and scaled down by Zoom.
            picture.Width = featureImage == null ? 0 : Math.Min(featureImage.Width, 120);
            picture.SizeMode = PictureBoxSizeMode.Zoom;

            Button ok = new Button();
            ok.Name = "ButtonOK";
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            // Apply runs on the click, before DialogResult closes the form; Enter triggers the
            // same path through AcceptButton.
            ok.Click += (sender, e) => Apply();
            Button cancel = new Button();
            cancel.Name = "ButtonCancel";
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Name = "PanelButtons";
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;

            // The Fill tabs are added first, so the left picture and the bottom buttons dock
            // before the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(picture);
            Controls.Add(buttons);
        }

        private void ShowPanel()
        {
            // Controls[0] is the grid the page was built with. A fresh PanelView makes the grid
            // re-read every value.
            if (tabs.SelectedTab != null)
            {
                ((PropertyGrid)tabs.SelectedTab.Controls[0]).SelectedObject = new PanelView(settings, (OptionPanels)tabs.SelectedTab.Tag);
            }
        }

        private void Apply()
        {
            // Unchanged password fields still hold the already-protected text, so only retyped
            // ones are protected; protecting them again would wrap protected text a second time. A
            // cleared field becomes empty.
            OptionSettings old = OptionsStorage.Current;
            // Passwords are typed in clear text and stored protected.
            if (settings.DocumentPassword != old.DocumentPassword)
            {
                settings.DocumentPassword = Security.GetSecuredString(settings.DocumentPassword);
            }
            if (settings.PermissionsPassword != old.PermissionsPassword)
            {
                settings.PermissionsPassword = Security.GetSecuredString(settings.PermissionsPassword);
            }
            // The clone becomes the live settings object from here on.
            settings.IsModified = true;
            OptionsStorage.Current = settings;
        }

        /// <summary>"en" and each culture folder beside the program that holds its resources.</summary>
        private static List<string> GetUILanguages()
        {
            List<string> languages = new List<string> { "en" };
            foreach (string dir in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
            {
                string name = Path.GetFileName(dir);
                // The Contains check keeps "en" from appearing twice if a folder with that name
                // holds resources.
                if (File.Exists(Path.Combine(dir, "BelsaTra.resources.dll")) && !languages.Contains(name))
                {
                    languages.Add(name);
                }
            }
            return languages;
        }

        /// <summary>The settings of one panel, as the property grid sees them.</summary>
        private class PanelView : CustomTypeDescriptor
        {
            private readonly OptionPanels panel;

            /// <summary>
            /// Wrapping the settings' own descriptor keeps the attributes, converters and editors
            /// the grid reads, and edits go to the settings object.
            /// </summary>
            public PanelView(OptionSettings settings, OptionPanels panel)
                : base(TypeDescriptor.GetProvider(settings).GetTypeDescriptor(settings))
            {
                this.panel = panel;
            }

            public override PropertyDescriptorCollection GetProperties()
            {
                return GetProperties(null);
            }

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // Keeps properties whose bits overlap this page. For example, DetectTables
                // (PdfToDoc | PdfToHTML = 160) shows on page 128 because 160 & 128 = 128.
                // Properties without the attribute, such as IsModified, are dropped.
                return new PropertyDescriptorCollection(base.GetProperties(attributes).Cast<PropertyDescriptor>().Where(p =>
                {
                    OptionPanelAttribute attribute = (OptionPanelAttribute)p.Attributes[typeof(OptionPanelAttribute)];
                    return attribute != null && (attribute.Panels & panel) != 0;
                }).ToArray());
            }
        }
    }

    /// <summary>Offers the choices the options dialog set for a string setting, by setting name.</summary>
    internal sealed class ChoiceConverter : StringConverter
    {
        /// <summary>
        /// Keyed by property name rather than type, so a string setting gets a list by using this
        /// converter and having an entry here.
        /// </summary>
        public static readonly Dictionary<string, ICollection<string>> Choices = new Dictionary<string, ICollection<string>>();

        private static ICollection<string> Get(ITypeDescriptorContext context)
        {
            ICollection<string> choices;
            // Without a context or a registered entry this returns null, and the setting is edited
            // as free text.
            if (context == null || context.PropertyDescriptor == null || !Choices.TryGetValue(context.PropertyDescriptor.Name, out choices))
            {
                return null;
            }
            return choices;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return Get(context) != null;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Exclusive means only listed values can be picked; nothing else can be typed.
            return Get(context) != null;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(Get(context).ToArray());
        }
    }
}
