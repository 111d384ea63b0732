/*
 * xUnit tests drive the form only through its toolbar buttons and read back the status label. Each
 * click queues a handler that fills in or cancels the file dialog, then pumps messages until the
 * status loses its pending "...".
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WinFormUI.Tests
{
    public class MainFormTests
    {
        private readonly MainForm _form = new MainForm();

        [Fact]
        public void CommandsAnswerUntilJumpToApp()
        {
            Assert.Equal("Connected", click("Connect"));
            Assert.Equal("JMP_TO_APP: OK", click("JMP_TO_APP"));
            Assert.Equal("READ_BOOT_INFO: no response", click("READ_BOOT_INFO"));
            click("Connect");
            // A reconnect is needed before the device answers again after JMP_TO_APP.
            Assert.Equal("READ_BOOT_INFO: OK", click("READ_BOOT_INFO"));
        }

        [Fact]
        public void HexVerifiesWhenErasedBeforeProgramming()
        {
            Assert.Equal("No hex file loaded", click("Load Hex", null));
            Assert.Equal("CRC 31C3", click("Load Hex", "test.hex"));
            click("Connect");
            click("PROGRAM_FLASH");
            // Programming without an erase first is expected to fail verification.
            Assert.Equal("Verify failed", click("READ_CRC"));
            click("ERASE_FLASH");
            click("PROGRAM_FLASH");
            Assert.Equal("Verify OK", click("READ_CRC"));
        }

        private string click(string text, string fileName = "")
        {
            // Creates the handle that BeginInvoke and the bootloader connection need.
            _form.Show();
            _form.BeginInvoke((MethodInvoker)(() =>
            {
                // The delegate runs once the dialog's modal loop pumps, so the newest open form is
                // the picker. With no dialog it is the main form, which has no combo box and no
                // accept button, so nothing happens.
                Form picker = Application.OpenForms[Application.OpenForms.Count - 1];
                foreach (ComboBox box in picker.Controls.OfType<ComboBox>().Where(b => b.Text == ""))
                    box.Text = fileName;
                (fileName == null ? picker.CancelButton : picker.AcceptButton)?.PerformClick();
            }));
            ((ToolStrip)_form.Controls[0]).Items.Cast<ToolStripItem>().First(item => item.Text == text).PerformClick();
            ToolStripItem status = ((ToolStrip)_form.Controls[1]).Items[1];
            // DoEvents lets WndProc handle bootloader messages here. After 10 seconds the text is
            // returned as it stands.
            SpinWait.SpinUntil(() => { Application.DoEvents(); return !status.Text.EndsWith("..."); }, 10000);
            return status.Text;
        }
    }
}
