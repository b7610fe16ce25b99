/*
 * Runs the action while a 20 ms timer answers each modal form it opens, returning their texts in
 * order. The timer ticks on the calling thread, so it fires only while a message loop runs, such
 * as the modal dialog's own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace Tests.Support
{
    /// <summary>
    /// Answers the modal message boxes that an action shows, as a user would, and records their text.
    /// </summary>
    public static class MessageBoxes
    {
        public static List<string> Answer(Action action, params DialogResult[] answers)
        {
            List<string> shown = new List<string>();
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                // The forms are copied first, because setting a result closes a form and changes
                // the collection.
                foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
                {
                    // A form already given a result is skipped, so each box is recorded and
                    // answered once.
                    if (form.Modal && form.DialogResult == DialogResult.None && !form.IsDisposed)
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        shown.Add(text != null ? (string)text.GetValue(form) : form.Text);
                        // The nth box gets the nth answer and the last answer repeats: with
                        // answers Yes, No, a third box gets No. With no answers, each gets OK.
                        form.DialogResult = answers.Length == 0 ? DialogResult.OK : answers[Math.Min(shown.Count, answers.Length) - 1];
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return shown;
        }

        private static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form form in forms)
            {
                yield return form;
            }
        }
    }
}
