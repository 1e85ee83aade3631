using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace LanmeLio.InputTester
{
    /// <summary>Raw input and keyboard layouts through user32, and window checks through Windows
    /// Forms. Raw input is registered for the foreground only: no input sink, no global hook.</summary>
    internal static class InputNative
    {
        private const int RIDEV_REMOVE = 0x1;
        private const int RID_INPUT = 0x10000003;
        private const int RIM_TYPEMOUSE = 0, RIM_TYPEKEYBOARD = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort UsagePage;
            public ushort Usage;
            public int Flags;
            public IntPtr Target;
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, int count, int size);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetRawInputData(IntPtr rawInput, int command, IntPtr data, ref int size, int headerSize);

        [DllImport("user32.dll")]
        public static extern IntPtr GetKeyboardLayout(int thread);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int MapVirtualKeyEx(int code, int mapType, IntPtr hkl);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int ToUnicodeEx(int vk, int scanCode, byte[] keyState, StringBuilder buffer, int bufferSize,
                                               int flags, IntPtr hkl);

        private static bool Devices(IntPtr hwnd, int flags)
        {
            // Generic desktop page: usage 2 is the mouse, 6 the keyboard.
            RAWINPUTDEVICE[] d =
            {
                new RAWINPUTDEVICE { UsagePage = 1, Usage = 2, Flags = flags, Target = hwnd },
                new RAWINPUTDEVICE { UsagePage = 1, Usage = 6, Flags = flags, Target = hwnd },
            };
            return RegisterRawInputDevices(d, d.Length, Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        /// <summary>Raw mouse and keyboard input for hwnd while it is in the foreground; whether
        /// Windows accepted.</summary>
        public static bool Register(IntPtr hwnd) { return Devices(hwnd, 0); }

        public static void Unregister() { Devices(IntPtr.Zero, RIDEV_REMOVE); }

        /// <summary>Reads one WM_INPUT report; false where the call fails.</summary>
        public static bool Read(IntPtr rawInput, out RawPacket p)
        {
            p = new RawPacket();
            // RAWINPUTHEADER: type, size, device handle and wParam; its size follows the pointer size.
            int header = 8 + IntPtr.Size * 2, size = 0;
            if (GetRawInputData(rawInput, RID_INPUT, IntPtr.Zero, ref size, header) != 0 || size < header) return false;
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetRawInputData(rawInput, RID_INPUT, buf, ref size, header) != size) return false;
                int type = Marshal.ReadInt32(buf, 0);
                if (type == RIM_TYPEKEYBOARD)
                {
                    // RAWKEYBOARD: MakeCode, Flags, Reserved, VKey.
                    p.IsKeyboard = true;
                    p.MakeCode = (ushort)Marshal.ReadInt16(buf, header);
                    p.KeyFlags = (ushort)Marshal.ReadInt16(buf, header + 2);
                    p.VKey = (ushort)Marshal.ReadInt16(buf, header + 6);
                }
                else if (type == RIM_TYPEMOUSE)
                {
                    // RAWMOUSE: usFlags, then (aligned to 4) usButtonFlags, usButtonData,
                    // ulRawButtons, lLastX, lLastY.
                    p.IsMouse = true;
                    p.MouseFlags = (ushort)Marshal.ReadInt16(buf, header);
                    p.ButtonFlags = (ushort)Marshal.ReadInt16(buf, header + 4);
                    p.LastX = Marshal.ReadInt32(buf, header + 12);
                    p.LastY = Marshal.ReadInt32(buf, header + 16);
                }
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>Whether child is a control inside the window parent.</summary>
        public static bool IsChild(IntPtr parent, IntPtr child)
        {
            Control p = Control.FromHandle(parent), c = Control.FromChildHandle(child);
            return p != null && c != null && p.Contains(c);
        }

        /// <summary>Whether the control under the screen point, in the active form, is control or
        /// one of its children.</summary>
        public static bool IsUnder(Control control, Point screen)
        {
            Control c = Form.ActiveForm;
            if (c == null) return false;
            for (Control next = c; next != null; next = c.GetChildAtPoint(c.PointToClient(screen), GetChildAtPointSkip.Invisible))
                c = next;
            return c == control || control.Contains(c);
        }
    }
}
