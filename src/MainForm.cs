/*
 * Puts a window over a bootloader: toolbar buttons open the port from app settings, load a hex
 * file or send one bootloader command each. A timer polls transfer progress into the status-strip
 * bar. Replies arrive as window messages that WndProc turns into status text, using the last
 * command recorded by send and, for READ_CRC, the loaded file's CRC.
 */
using System;
using System.Configuration;
using System.Windows.Forms;

namespace WinFormUI
{
    internal sealed class MainForm: Form
    {
        #region Variables

        private readonly Bootloader             _bootloader = new Bootloader();
        private readonly ToolStripProgressBar   _progress   = new ToolStripProgressBar();
        private readonly ToolStripStatusLabel   _status     = new ToolStripStatusLabel();
        /// <summary>
        /// Enabled from construction, so progress is polled every 100 ms for the form's whole life.
        /// </summary>
        private readonly Timer                  _timer      = new Timer { Interval = 100, Enabled = true };
        private Bootloader.PortType             _portType;
        private Bootloader.Commands             _command;

        #endregion

        #region functions

        /// <summary>
        /// WinForms windows and the file dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }

        public MainForm()
        {
            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Items.Add("Connect", null, connect);
            toolStrip.Items.Add("Load Hex", null, loadHex);
            foreach (Bootloader.Commands command in Enum.GetValues(typeof(Bootloader.Commands)))
                toolStrip.Items.Add(command.ToString(), null, (sender, e) => send(command));
            // Toolbar at index 0 and status strip at index 1, with the label second inside it; the
            // tests find the controls by these positions.
            Controls.AddRange(new Control[] { toolStrip, new StatusStrip { Items = { _progress, _status } } });
            Width = 800;
            _timer.Tick += (sender, e) =>
            {
                _bootloader.GetProgress(out int value, out int maximum);
                // Maximum is set before Value because a Value outside the current range throws.
                _progress.Maximum = maximum;
                _progress.Value = value;
            };
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Bootloader.WM_USER_BOOTLOADER_NO_RESP)
                _status.Text = _command + ": no response";
            else if (m.Msg == Bootloader.WM_USER_BOOTLOADER_RESP_OK && _status.Text.EndsWith("..."))
                _status.Text = _command != Bootloader.Commands.READ_CRC ? _command + ": OK"
                    : m.LParam.ToInt32() == _bootloader.CalculateFlashCrc() ? "Verify OK" : "Verify failed";
            base.WndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopped first so a late tick can't query the bootloader after it is disposed.
            _timer.Stop();
            _bootloader.ClosePort(_portType);
            _bootloader.Dispose();
            base.OnFormClosed(e);
        }

        private void connect(object sender, EventArgs e)
        {
            var settings = ConfigurationManager.AppSettings;
            // Closes whatever the previous connect opened, using the old port type, before that
            // field is replaced.
            _bootloader.ClosePort(_portType);
            _portType = (Bootloader.PortType)Enum.Parse(typeof(Bootloader.PortType), settings["PortType"]);
            // Vid and Pid are read as hex, e.g. "1A2B" gives 6699; a missing setting makes these
            // parses throw.
            _status.Text = _bootloader.OpenPort(_portType, uint.Parse(settings["ComPort"]), uint.Parse(settings["Baud"]),
                Convert.ToUInt16(settings["Vid"], 16), Convert.ToUInt16(settings["Pid"], 16),
                ushort.Parse(settings["Port"]), System.Net.IPAddress.Parse(settings["Ip"]), Handle) ? "Connected" : "Port not opened";
        }

        private void loadHex(object sender, EventArgs e)
        {
            _status.Text = _bootloader.LoadHexFile(this) ? "CRC " + _bootloader.CalculateFlashCrc().ToString("X4") : "No hex file loaded";
        }

        private void send(Bootloader.Commands command)
        {
            _command = command;
            // The trailing "..." marks the command as pending until WndProc reports a result.
            _status.Text = command + "...";
            _bootloader.SendCommand(command, 3, 500);
        }

        #endregion
    }
}
