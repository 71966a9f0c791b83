using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RevitAddin.Tests
{
    /// <summary>
    /// Drives the add-in's modal forms as a user would, and captures what the stand-in's
    /// TaskDialog writes to standard output.
    /// </summary>
    static class Dialogs
    {
        /// <summary>
        /// Runs the action and returns what it wrote to standard output.
        /// </summary>
        public static string output(Action action)
        {
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        /// <summary>
        /// Shows the form modally, runs the steps once it is on screen, then closes it.
        /// </summary>
        public static string show(Form form, Action<Form> steps)
        {
            form.Shown += (s, e) =>
            {
                try { steps(form); }
                finally { form.Close(); }
            };
            return output(() => form.ShowDialog());
        }

        /// <summary>
        /// Runs the action under the named culture, as on a machine set up for it.
        /// </summary>
        public static void inCulture(string name, Action action)
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public static void click(Form form, string buttonName) => ((Button)form.Controls.Find(buttonName, true).Single()).PerformClick();

        /// <summary>
        /// Runs the action while a timer closes the MessageBox it opens; returns that box's text.
        /// </summary>
        public static string closeMessageBox(Action action)
        {
            string text = null;
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null) return;
                timer.Stop();
                text = box.Text + "\n" + box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box);
                box.Close();
            };
            timer.Start();
            action();
            timer.Stop();
            return text;
        }
    }
}
