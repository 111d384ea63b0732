/*
 * Wraps a native bootloader object from PIC32UBL.dll in a disposable managed class. The
 * constructor creates the native handle, and the other public methods pass that handle to the
 * matching native export. Disposal or finalization destroys the handle once. The window handle
 * given to OpenPort receives the response and no-response messages.
 */
using System;
using System.Runtime.InteropServices;

namespace WinFormUI
{
    internal sealed class Bootloader: IDisposable
    {
        #region Variables

        /// <summary>
        /// Window message values are WM_USER (0x0400) plus one and two, posted to the
        /// hwnd given to OpenPort.
        /// </summary>
        public const int    WM_USER_BOOTLOADER_RESP_OK  = 0x0401;
        public const int    WM_USER_BOOTLOADER_NO_RESP  = 0x0402;

        internal enum PortType
        {
            USB = 0,
            COM = 1,
            ETH = 2
        }

        internal enum Commands
        {
            READ_BOOT_INFO  = 0x01,
            ERASE_FLASH     = 0x02,
            PROGRAM_FLASH   = 0x03,
            READ_CRC        = 0x04,
            JMP_TO_APP      = 0x05
        }




        /// <summary>
        /// Native handle from CreateBootloader. Zero means it has been destroyed, and dispose
        /// resets it so DestroyBootloader runs at most once.
        /// </summary>
        private IntPtr      _handler    = IntPtr.Zero;



        [DllImport("PIC32UBL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateBootloader();

        [DllImport("PIC32UBL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DestroyBootloader(IntPtr handler);
        
        [DllImport("PIC32UBL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetProgress(IntPtr handler, out int value, out int maximum);

        [DllImport("PIC32UBL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SendCommand(IntPtr handler, byte command, ushort retries, ushort delay);

        [DllImport("PIC32UBL.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte LoadHexFile(IntPtr handler, string fileName);

        [DllImport("PIC32UBL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern ushort CalculateFlashCrc(IntPtr handler);

        [DllImport("PIC32UBL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte OpenPort(IntPtr handler, byte portType, UInt32 comport, UInt32 baud, ushort vid, ushort pid, ushort port, ulong ip, IntPtr hwnd);
        
        /// <summary>
        /// Unlike OpenPort, which takes a byte, this import takes the enum directly, so it is
        /// marshalled as the enum's underlying int.
        /// </summary>
        [DllImport("PIC32UBL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClosePort(IntPtr handler, PortType portType);

        #endregion

        #region functions


        public Bootloader()
        {
            _handler = CreateBootloader();
        }

        /// <summary>
        /// Releases the native handle if Dispose was never called.
        /// </summary>
        ~Bootloader()
        {
            dispose();
        }

        public void Dispose()
        {
            dispose();
            // The handle is already released, so the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }

        public void GetProgress(out int value, out int maximum)
        {
            GetProgress(_handler, out value, out maximum);
        }

        public void SendCommand(Commands command, ushort retries, ushort delay)
        {
            SendCommand(_handler, (byte)command, retries, delay);
        }


        public bool LoadHexFile(System.Windows.Forms.Form form)
        {
            using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.CheckFileExists = true;
                openFileDialog.Filter = "Hex File (*.hex)|*.hex";

                // Returns true only when the user confirms a file and the native load returns
                // nonzero. Cancelling the dialog or a zero result both give false.
                if (openFileDialog.ShowDialog(form) == System.Windows.Forms.DialogResult.OK)
                {
                    if (LoadHexFile(_handler, openFileDialog.FileName) != 0)
                        return true;
                }
            }

            return false;
        }

        public ushort CalculateFlashCrc()
        {
            return CalculateFlashCrc(_handler);
        }

        public bool OpenPort(PortType portType, UInt32 comport, UInt32 baud, ushort vid, ushort pid, ushort port, System.Net.IPAddress ip, IntPtr hwnd)
        {
            if (OpenPort(_handler, (byte)portType, comport, baud, vid, pid, port, (ulong)ip.Address, hwnd) == 0)
                return false;
            
            return true;
        }

        public void ClosePort(PortType portType)
        {
            ClosePort(_handler, portType);
        }



        /// <summary>
        /// Shared by Dispose and the finalizer. The zero check makes repeated calls harmless.
        /// </summary>
        private void dispose()
        {
            if (_handler != IntPtr.Zero)
            {
                DestroyBootloader(_handler);
                _handler = IntPtr.Zero;
            }
        }
        #endregion
    }
}
