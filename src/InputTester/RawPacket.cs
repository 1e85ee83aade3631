/*
 * Mouse-button names plus a plain field struct for one raw input report, flagged keyboard or
 * mouse.
 */
namespace LanmeLio.InputTester
{
    internal enum MouseButton { Left, Right, Middle, Back, Forward }

    // One raw input report, keyboard or mouse.
    internal struct RawPacket
    {
        public bool IsKeyboard;
        public bool IsMouse;
        public int MakeCode;
        public int KeyFlags;
        public int VKey;
        public int MouseFlags;
        public int ButtonFlags;
        public int LastX;
        public int LastY;
    }
}
