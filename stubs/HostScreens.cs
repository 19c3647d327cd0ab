// Stand-in for the host's screens: the function manager's borderless safety screen, the modeless
// "please wait" window, and the result of the host's modal panels.
using System.Drawing;
using System.Windows.Forms;
using DD.SysDev.Device;

namespace GuiTools.UITools.Gui.SFServices
{
    public enum ModalResult
    {
        mrOk,
        mrCancel
    }
}

namespace DD.FM.Architecture
{
    /// <summary>
    /// The host's function manager, as far as the functions call it.
    /// </summary>
    public class FunctionsManagerBrick
    {
        /// <summary>
        /// Shows the host's borderless modal screen of that id and returns its values: "1" first
        /// when the user confirmed, "0" when the user refused.
        /// </summary>
        public object[] DisplayComplexDialogBoxNoBorder(string screenId)
        {
            using (Form screen = new Form())
            {
                screen.Name = screenId;
                screen.FormBorderStyle = FormBorderStyle.None;
                screen.StartPosition = FormStartPosition.CenterScreen;
                screen.ClientSize = new Size(420, 150);
                screen.BackColor = Color.LightYellow;
                screen.Controls.Add(new Label
                {
                    Text = "Safety: the drive's parameters are about to change. Make sure that the machine is stopped and that nobody is at risk, then confirm.",
                    Location = new Point(15, 15),
                    Size = new Size(390, 75)
                });
                Button confirm = new Button { Name = "confirmButton", Text = "Confirm", DialogResult = DialogResult.OK, Location = new Point(230, 105) };
                Button refuse = new Button { Name = "refuseButton", Text = "Refuse", DialogResult = DialogResult.Cancel, Location = new Point(320, 105) };
                screen.Controls.AddRange(new Control[] { confirm, refuse });
                screen.CancelButton = refuse;
                return new object[] { screen.ShowDialog() == DialogResult.OK ? "1" : "0" };
            }
        }
    }
}

namespace ATV71FunctionsTools
{
    /// <summary>
    /// The modeless "please wait" window shown while a function works.
    /// </summary>
    public class PleaseDialogBoxManager
    {
        private readonly Form m_WaitDialogBox = new Form();

        public PleaseDialogBoxManager(DeviceBrick device)
        {
            m_WaitDialogBox.Name = "WaitDialogBox";
            m_WaitDialogBox.Text = "Please wait";
            m_WaitDialogBox.StartPosition = FormStartPosition.CenterScreen;
            m_WaitDialogBox.ClientSize = new Size(260, 60);
            m_WaitDialogBox.Controls.Add(new Label { Text = "Please wait...", Location = new Point(15, 20), AutoSize = true });
        }

        public void LaunchWaitDialogBox()
        {
            m_WaitDialogBox.Show();
            m_WaitDialogBox.Refresh();
        }

        public void CloseWaitDialogBox()
        {
            m_WaitDialogBox.Close();
        }
    }
}
