using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace BelsaTra.App
{
    /// <summary>
    /// Runs .sdam macros: text files naming one control a line. Each named control (a control of the
    /// current form, a ToolStrip item of it, or one of the extra controls) is pressed in turn.
    /// </summary>
    public class MacroEngine
    {
        // How long a step waits for its control to appear (a dialog opened by the step before).
        private static readonly TimeSpan FindTimeout = TimeSpan.FromSeconds(5);
        private static readonly MethodInfo OnClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
        private static MacroEngine instance;

        private readonly Stack<KeyValuePair<Form, IList<Control>>> previous = new Stack<KeyValuePair<Form, IList<Control>>>();
        private Form currentForm;
        private IList<Control> extraControls = new Control[0];
        private Queue<string> names = new Queue<string>();
        private Timer step;

        public static bool IsActive { get; set; }

        public static MacroEngine Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MacroEngine();
                }
                return instance;
            }
        }

        /// <summary>Makes the form, with controls that are not on it, the one the macro presses on.</summary>
        public void SetCurrentForm(Form form, IList<Control> extra)
        {
            currentForm = form;
            extraControls = extra ?? new Control[0];
        }

        internal void Enter(Form form)
        {
            previous.Push(new KeyValuePair<Form, IList<Control>>(currentForm, extraControls));
            SetCurrentForm(form, null);
        }

        internal void Leave(Form form)
        {
            if (form == currentForm && previous.Count > 0)
            {
                KeyValuePair<Form, IList<Control>> pair = previous.Pop();
                SetCurrentForm(pair.Key, pair.Value);
            }
        }

        public void LaunchMacro(string path)
        {
            if (step != null)
            {
                step.Stop();
            }
            names = new Queue<string>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length > 0)
                {
                    names.Enqueue(line.Trim());
                }
            }
            ScheduleNext();
        }

        // Each step has its own timer, so that the next step runs while a dialog opened by a
        // press is shown (the press does not return until the dialog closes).
        private void ScheduleNext()
        {
            if (names.Count == 0)
            {
                return;
            }
            string name = names.Dequeue();
            DateTime deadline = DateTime.Now + FindTimeout;
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                if (timer != step)
                {
                    // A step of a macro that a later LaunchMacro replaced.
                    timer.Stop();
                    return;
                }
                object target = Find(name);
                bool enabled = target is Control ? ((Control)target).Enabled : target != null && ((ToolStripItem)target).Enabled;
                if (!enabled && (target != null || DateTime.Now < deadline))
                {
                    return;
                }
                timer.Stop();
                if (target == null)
                {
                    names.Clear();
                    SolidFramework.Forms.SolidMessageBox.Show(currentForm, "The macro stopped: no control named \"" + name + "\" was found.",
                        "Macro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ScheduleNext();
                Press(target);
            };
            step = timer;
            timer.Start();
        }

        private object Find(string name)
        {
            foreach (Control control in extraControls)
            {
                if (control.Name == name)
                {
                    return control;
                }
            }
            return currentForm == null ? null : Find(currentForm, name);
        }

        private static object Find(Control parent, string name)
        {
            foreach (Control control in parent.Controls)
            {
                if (control.Name == name)
                {
                    return control;
                }
                ToolStrip strip = control as ToolStrip;
                object found = strip != null ? Find(strip.Items, name) : null;
                if (found == null)
                {
                    found = Find(control, name);
                }
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static ToolStripItem Find(ToolStripItemCollection items, string name)
        {
            foreach (ToolStripItem item in items)
            {
                if (item.Name == name)
                {
                    return item;
                }
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                ToolStripItem found = dropDown != null && dropDown.HasDropDownItems ? Find(dropDown.DropDownItems, name) : null;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static void Press(object target)
        {
            if (target is ToolStripSplitButton)
            {
                ((ToolStripSplitButton)target).PerformButtonClick();
            }
            else if (target is ToolStripItem)
            {
                ((ToolStripItem)target).PerformClick();
            }
            else
            {
                // OnClick rather than PerformClick, which ignores buttons that are not shown (the
                // surrogate buttons).
                OnClick.Invoke(target, new object[] { EventArgs.Empty });
            }
        }
    }

    /// <summary>Lets macros press on a form: the form is the current one while it is shown.</summary>
    public static class MacroForm
    {
        public static void Attach(Form form)
        {
            form.Shown += (sender, e) => MacroEngine.Instance.Enter(form);
            form.FormClosed += (sender, e) => MacroEngine.Instance.Leave(form);
        }
    }
}
