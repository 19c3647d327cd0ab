/*
 * Drives the factory-settings function through its windows from a Windows Forms timer. Run starts
 * the timer, then calls Execute on the same thread, and each tick answers every visible form not
 * yet answered. Panel and safety answers are consumed in order from two queues, and result texts
 * are collected in the order the windows appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ATV71Dtm.Drive;
using ATV71FactorySettings;

namespace ATV71FactorySettings.Tests
{
    /// <summary>
    /// Runs the function on the device as the host does and answers its windows as a user would:
    /// each options panel with the next panel answer (Cancel when there is none), each safety
    /// screen with the next safety answer (refused when there is none), and each result window
    /// by reading its text and closing it.
    /// </summary>
    internal sealed class User
    {
        /// <summary>
        /// Consumed one per options panel shown; Cancel is pressed once it is empty.
        /// </summary>
        private readonly Queue<Action<Form>> m_PanelAnswers;
        /// <summary>
        /// Consumed one per safety screen; an empty queue refuses.
        /// </summary>
        private readonly Queue<bool> m_SafetyAnswers;

        public User(Action<Form>[] panelAnswers, params bool[] safetyAnswers)
        {
            m_PanelAnswers = new Queue<Action<Form>>(panelAnswers);
            m_SafetyAnswers = new Queue<bool>(safetyAnswers);
        }

        /// <summary>
        /// One panel answer with one confirmed safety screen.
        /// </summary>
        public User(Action<Form> panelAnswer) : this(new[] { panelAnswer }, true)
        {
        }

        public List<string> ResultTexts { get; } = new List<string>();

        public int PanelsShown { get; private set; }

        /// <summary>
        /// Checks the named choices and the concerned parameters, then presses OK.
        /// </summary>
        public static Action<Form> Choose(string[] choices, ATV71FactorySettingsOptions.eConcernedParameters concerned)
        {
            return panel =>
            {
                foreach (string choice in choices)
                {
                    Find<RadioButton>(panel, choice).Checked = true;
                }
                CheckedListBox concernedList = Find<CheckedListBox>(panel, "concernedParameters");
                // Item i of the list is checked when concerned holds the i-th value Enum.GetValues
                // returns, so the list's items must follow that order.
                Array values = Enum.GetValues(typeof(ATV71FactorySettingsOptions.eConcernedParameters));
                for (int index = 0; index < values.Length; index++)
                {
                    concernedList.SetItemChecked(index, concerned.HasFlag((Enum)values.GetValue(index)));
                }
                Find<Button>(panel, "okButton").PerformClick();
            };
        }

        public static Action<Form> Choose(params string[] choices)
        {
            return Choose(choices, ATV71FactorySettingsOptions.eConcernedParameters.cpAllParameters);
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Single throws unless exactly one control of that name exists anywhere under the
            // form.
            return (T)form.Controls.Find(name, true).Single();
        }

        public bool Run(ATV71DeviceBrick device)
        {
            // Add returns false for a form already seen, so a form still open at the next tick is
            // not answered twice.
            HashSet<Form> answered = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 20 })
            {
                // The timer's ticks run on the UI thread only while a message loop runs, such as a
                // modal dialog's inside Execute, so the forms are answered from inside those
                // loops.
                timer.Tick += (sender, e) =>
                {
                    // ToList takes a snapshot because answering can close forms and change
                    // Application.OpenForms.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Visible && answered.Add(form)).ToList())
                    {
                        Answer(form);
                    }
                };
                timer.Start();
                // The timer is disposed when Execute returns, which stops further answers.
                return new ATV71FactorySettingsFunction(device).Execute();
            }
        }

        private void Answer(Form form)
        {
            if (form is ATV71FactorySettingsMainPanel)
            {
                PanelsShown++;
                if (m_PanelAnswers.Count > 0)
                {
                    m_PanelAnswers.Dequeue()(form);
                }
                else
                {
                    Find<Button>(form, "cancelButton").PerformClick();
                }
            }
            else if (form.Name == "SafetyScreenId")
            {
                bool confirm = m_SafetyAnswers.Count > 0 && m_SafetyAnswers.Dequeue();
                Find<Button>(form, confirm ? "confirmButton" : "refuseButton").PerformClick();
            }
            else if (form is ResultFromFactorySettingsScreen)
            {
                // The text is read before OK closes the window.
                ResultTexts.Add(Find<Label>(form, "textLabel").Text);
                Find<Button>(form, "okButton").PerformClick();
            }
        }
    }
}
