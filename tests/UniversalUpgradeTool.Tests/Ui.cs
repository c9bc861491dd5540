/*
 * Hosts a form on a background STA thread and polls it with a 300 ms WinForms timer, handing the
 * form and a way to list the open forms to a test callback on each tick. An exception in a tick is
 * kept, every open form is closed so the message loop ends, and Run rethrows it on the caller's
 * thread. MainWindow builds on Run to accept the EULA and fill the file dialog; the other helpers
 * look up controls for the callbacks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace UniversalUpgradeTool.Tests
{
    // Runs a form on its own STA thread, as the program does, and lets a test act on its open windows.
    static class Ui
    {
        public static void Run(Func<Form> create, Action<Form, Func<Form[]>> act, int timeoutMs = 30000)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    var form = create();
                    var timer = new System.Windows.Forms.Timer { Interval = 300 };
                    // A tick that arrives while act is still running, for example inside a modal
                    // loop that act started, returns at once instead of entering act again.
                    bool busy = false;
                    var started = DateTime.Now;
                    timer.Tick += (s, e) =>
                    {
                        if (busy)
                            return;
                        busy = true;
                        try
                        {
                            // The timeout counts from when the form was created, and passing it
                            // throws into the catch below like any failed step.
                            if ((DateTime.Now - started).TotalMilliseconds > timeoutMs)
                                throw new TimeoutException("the windows did not reach the expected state");
                            var open = Application.OpenForms.Cast<Form>().ToArray();
                            // Mono's file dialog warns when the folder it remembers is gone; that box is not the program's.
                            var warning = open.FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
                            if (warning != null && open.Any(f => f.Visible && f.GetType().Name == "DialogForm"))
                                warning.Close();
                            else
                                act(form, () => Application.OpenForms.Cast<Form>().ToArray());
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                            timer.Stop();
                            // Closing every open form, the main one included, lets Application.Run
                            // return so the thread can end.
                            foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
                                f.Close();
                        }
                        busy = false;
                    };
                    timer.Start();
                    Application.Run(form);
                    timer.Stop();
                }
                catch (Exception ex)
                {
                    failure = failure ?? ex;
                }
            });
            // A background thread cannot keep the test process alive if the form never closes. STA
            // is the apartment that WinForms and its dialogs need.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The extra 30 s lets a tick's own timeout close the forms and be reported before this
            // wait gives up.
            if (!thread.Join(timeoutMs + 30000))
                throw new TimeoutException("the form's thread did not end");
            if (failure != null)
                throw new Exception("UI step failed", failure);
        }

        // Runs the main window as Program does: accepts the EULA and opens the archive in the file dialog that follows;
        // then act sees the windows at each tick.
        public static void MainWindow(byte[] archive, Action<Form, Func<Form[]>> act, int timeoutMs)
        {
            // The archive is written to a fresh temporary path ending in .tek, and finally deletes
            // it even when Run throws.
            string tek = System.IO.Path.GetTempFileName() + ".tek";
            System.IO.File.WriteAllBytes(tek, archive);
            try
            {
                Run(() => new UniversalUpgrader(), (main, forms) =>
                {
                    var eula = Find(forms, "Confirm Eula");
                    var open = Find(forms, "Open");
                    if (eula != null)
                        Button(eula, "Accept").PerformClick();
                    else if (open != null)
                    {
                        // The exact type test passes over controls derived from ComboBox. Matching
                        // on tek as well finds the same box again on a later tick.
                        open.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && (c.Text == "" || c.Text == tek)).Text = tek;
                        // Posting the click lets this tick return first, so whatever the Open
                        // button starts does not run inside act.
                        open.BeginInvoke((MethodInvoker)(() => Button(open, "Open").PerformClick()));
                    }
                    else
                        act(main, forms);
                }, timeoutMs);
            }
            finally
            {
                System.IO.File.Delete(tek);
            }
        }

        public static T Named<T>(Control parent, string name) where T : Control
        {
            // Find searches nested controls by Name, and Single throws when none or several match,
            // which fails the tick.
            return (T)parent.Controls.Find(name, true).Single();
        }

        // The texts of a window's own controls and the lines of its lists.
        public static string[] Texts(Control form)
        {
            // Only direct children are read, so callers pass an inner container to reach text that
            // sits deeper.
            return form.Controls.OfType<Control>().Select(c => c.Text).Concat(form.Controls.OfType<ListBox>()
                .SelectMany(l => l.Items.Cast<object>().Select(i => i.ToString()))).ToArray();
        }

        public static Form Find(Func<Form[]> forms, string text)
        {
            return forms().FirstOrDefault(f => f.Visible && f.Text == text);
        }

        public static Button Button(Control parent, string text)
        {
            // The search is depth first in Controls order and returns the first match at any
            // depth, or null.
            foreach (Control c in parent.Controls)
            {
                var b = c as Button;
                if (b != null && b.Text == text)
                    return b;
                var inner = Button(c, text);
                if (inner != null)
                    return inner;
            }
            return null;
        }
    }
}
