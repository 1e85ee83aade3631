/*
 * Named one-character strings that callers pass as ordinary text to the UI helpers, so an icon is
 * measured and drawn like any other string in an icon font. PollingCard, for example, measures and
 * draws Mouse with Ui.Measure and Ui.TextAt.
 */
namespace LanmeLio.Kit
{
    // Icon code points in the system symbol font.
    internal static class Glyphs
    {
        /// <summary>
        /// Each value is one UTF-16 code unit in the Unicode Private Use Area, which has no
        /// standard meaning, so the symbol shown depends entirely on the font used to draw it.
        /// </summary>
        public const string Refresh = "\uE72C";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";
        public const string Globe = "\uE774";
        public const string More = "\uE712";
        public const string Save = "\uE74E";
        public const string Share = "\uE72D";
        public const string Copy = "\uE8C8";
        public const string Open = "\uE8E5";
        public const string Computer = "\uE7F8";
        public const string Battery = "\uE850";
        public const string Keyboard = "\uE765";
        public const string Camera = "\uE714";
        public const string Microphone = "\uE720";
        public const string Speaker = "\uE767";
        public const string Display = "\uE7F4";
        public const string Wifi = "\uE701";
        public const string Bluetooth = "\uE702";
        public const string Usb = "\uE88E";
        public const string HardDrive = "\uEDA2";
        public const string Memory = "\uE964";
        public const string Processor = "\uE950";
        public const string Settings = "\uE713";
        public const string Shield = "\uEA18";
        public const string Warning = "\uE7BA";
        public const string Info = "\uE946";
        public const string CheckMark = "\uE73E";
        public const string Cancel = "\uE711";
        public const string Cart = "\uE7BF";
        public const string Link = "\uE71B";
        public const string Plug = "\uE83E";
        public const string Lightning = "\uE945";
        public const string Fan = "\uE9CA";
        public const string Temperature = "\uE9CA";
        public const string Chart = "\uE9D2";
        public const string Clock = "\uE823";
        /// <summary>
        /// PollingCard centres this glyph in an empty play pad, drawing it with T.IconsLarge and
        /// only when T.Icons is set.
        /// </summary>
        public const string Mouse = "\uE962";
        public const string Touchpad = "\uEFA5";
        public const string Upload = "\uE898";
        public const string Download = "\uE896";
        public const string Help = "\uE897";
        public const string Star = "\uE734";
    }
}
