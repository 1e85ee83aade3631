using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanmeLio.InputTester
{
    /// <summary>Key ids, names and boards. An id is the key's set-1 scan code, plus 0x100 for
    /// E0-prefixed keys.</summary>
    internal static class KeyTable
    {
        private const int FnId = 0;

        // Legend, short legend and full name of every key the boards hold or a tester may see.
        private static readonly Dictionary<int, string[]> Names = new Dictionary<int, string[]>();

        private static void N(int id, string label, string shortLabel, string name) { Names[id] = new[] { label, shortLabel, name }; }

        private static void N(int id, string label) { N(id, label, label, label); }

        static KeyTable()
        {
            N(0x01, "Esc", "Esc", "Escape");
            for (int i = 0; i < 10; i++) N(0x3B + i, "F" + (i + 1));
            N(0x57, "F11"); N(0x58, "F12");
            for (int i = 0; i < 11; i++) N(0x64 + i, "F" + (13 + i));
            N(0x76, "F24");
            N(0x137, "PrtSc", "Prt", "Print Screen"); N(0x46, "ScrLk", "ScrLk", "Scroll Lock"); N(0x45, "Pause");
            N(0x29, "`");
            for (int i = 0; i < 10; i++) N(0x02 + i, ((i + 1) % 10).ToString());
            N(0x0C, "-"); N(0x0D, "="); N(0x0E, "Backspace", "Bksp", "Backspace");
            N(0x0F, "Tab");
            Letters(0x10, "QWERTYUIOP"); Letters(0x1E, "ASDFGHJKL"); Letters(0x2C, "ZXCVBNM");
            N(0x1A, "["); N(0x1B, "]"); N(0x2B, "\\"); N(0x27, ";"); N(0x28, "'");
            N(0x33, ","); N(0x34, "."); N(0x35, "/");
            N(0x3A, "Caps Lock", "Caps", "Caps Lock"); N(0x1C, "Enter");
            N(0x2A, "Shift", "Shift", "Left Shift"); N(0x56, "\\", "\\", "ISO key \\"); N(0x36, "Shift", "Shift", "Right Shift");
            N(0x1D, "Ctrl", "Ctrl", "Left Ctrl"); N(0x15B, "Win", "Win", "Left Windows"); N(0x38, "Alt", "Alt", "Left Alt");
            N(0x39, "Space"); N(0x138, "Alt", "Alt", "Right Alt"); N(0x15C, "Win", "Win", "Right Windows");
            N(0x15D, "Menu"); N(0x11D, "Ctrl", "Ctrl", "Right Ctrl"); N(FnId, "Fn");
            N(0x152, "Insert", "Ins", "Insert"); N(0x147, "Home"); N(0x149, "PgUp", "PgUp", "Page Up");
            N(0x153, "Delete", "Del", "Delete"); N(0x14F, "End"); N(0x151, "PgDn", "PgDn", "Page Down");
            N(0x148, "↑", "↑", "Up"); N(0x14B, "←", "←", "Left"); N(0x150, "↓", "↓", "Down"); N(0x14D, "→", "→", "Right");
            N(0x145, "Num Lock", "Num", "Num Lock"); N(0x135, "/", "/", "Num /"); N(0x37, "*", "*", "Num *");
            N(0x4A, "-", "-", "Num -"); N(0x4E, "+", "+", "Num +"); N(0x11C, "Enter", "Ent", "Num Enter");
            N(0x53, ".", ".", "Num .");
            int[] pad = { 0x52, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49 };
            for (int i = 0; i < 10; i++) N(pad[i], i.ToString(), i.ToString(), "Num " + i);
            N(0x120, "Mute"); N(0x12E, "Volume Down"); N(0x130, "Volume Up"); N(0x122, "Play/Pause");
            N(0x124, "Stop"); N(0x110, "Previous Track"); N(0x119, "Next Track"); N(0x16D, "Media Select");
            N(0x16C, "Mail"); N(0x121, "Calculator"); N(0x16B, "My Computer"); N(0x132, "Browser Home");
            N(0x165, "Browser Search"); N(0x166, "Favorites"); N(0x167, "Refresh"); N(0x168, "Browser Stop");
            N(0x169, "Browser Forward"); N(0x16A, "Browser Back"); N(0x15F, "Sleep");
        }

        private static void Letters(int first, string letters)
        {
            for (int i = 0; i < letters.Length; i++) N(first + i, letters[i].ToString());
        }

        // ------------------------------------------------------------------ boards

        private static readonly string[] SizeTitles = { "Full-size", "Tenkeyless", "Laptop" };

        /// <summary>A board in key units: a full-size board is 22.7 × 6.35.</summary>
        public static KeyLayout Build(BoardSize size, bool iso, IDictionary<int, string> labels)
        {
            List<KeyDef> k = new List<KeyDef>();
            bool laptop = size == BoardSize.Laptop;
            // A laptop's function row is lower and sits right on the main block.
            float fh = laptop ? 0.75f : 1f, top = laptop ? 0.75f : 1.35f;

            Put(k, labels, 0x01, 0, 0, 1, fh);
            for (int i = 0; i < 12; i++)
            {
                int id = i < 10 ? 0x3B + i : 0x57 + i - 10;
                Put(k, labels, id, laptop ? 1 + i : 2 + i + (i / 4) * 0.5f, 0, 1, fh);
            }
            if (laptop) { Put(k, labels, 0x152, 13, 0, 1, fh); Put(k, labels, 0x153, 14, 0, 1, fh); }

            float x = Line(k, labels, 0, top, 1, 0x29, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D);
            Put(k, labels, 0x0E, x, top, 2, 1);

            float y = top + 1;
            Put(k, labels, 0x0F, 0, y, 1.5f, 1);
            x = Line(k, labels, 1.5f, y, 1, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B);
            if (iso) Put(k, labels, 0x1C, x, y, 1.5f, 2, KeyShape.IsoEnter);
            else Put(k, labels, 0x2B, x, y, 1.5f, 1);

            y++;
            Put(k, labels, 0x3A, 0, y, 1.75f, 1);
            x = Line(k, labels, 1.75f, y, 1, 0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28);
            if (iso) Put(k, labels, 0x2B, x, y, 1, 1);
            else Put(k, labels, 0x1C, x, y, 2.25f, 1);

            y++;
            if (iso) { Put(k, labels, 0x2A, 0, y, 1.25f, 1); Put(k, labels, 0x56, 1.25f, y, 1, 1); }
            else Put(k, labels, 0x2A, 0, y, 2.25f, 1);
            x = Line(k, labels, 2.25f, y, 1, 0x2C, 0x2D, 0x2E, 0x2F, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35);
            Put(k, labels, 0x36, x, y, 2.75f, 1);

            y++;
            if (laptop)
            {
                // Fn sits between Left Ctrl and Left Windows; the arrows share the bottom row,
                // Up and Down half height.
                x = Line(k, labels, 0, y, 1.25f, 0x1D);
                x = Line(k, labels, x, y, 1, FnId, 0x15B);
                x = Line(k, labels, x, y, 1.25f, 0x38);
                x = Line(k, labels, x, y, 5, 0x39);
                x = Line(k, labels, x, y, 1.25f, 0x138, 0x11D);
                Put(k, labels, 0x14B, x, y, 1, 1);
                Put(k, labels, 0x148, x + 1, y, 1, 0.5f);
                Put(k, labels, 0x150, x + 1, y + 0.5f, 1, 0.5f);
                Put(k, labels, 0x14D, x + 2, y, 1, 1);
            }
            else
            {
                x = Line(k, labels, 0, y, 1.25f, 0x1D, 0x15B, 0x38);
                x = Line(k, labels, x, y, 6.25f, 0x39);
                Line(k, labels, x, y, 1.25f, 0x138, 0x15C, 0x15D, 0x11D);

                // The navigation block and the arrows.
                const float nav = 15.35f;
                Line(k, labels, nav, 0, 1, 0x137, 0x46, 0x45);
                Line(k, labels, nav, top, 1, 0x152, 0x147, 0x149);
                Line(k, labels, nav, top + 1, 1, 0x153, 0x14F, 0x151);
                Put(k, labels, 0x148, nav + 1, top + 3, 1, 1);
                Line(k, labels, nav, top + 4, 1, 0x14B, 0x150, 0x14D);
            }

            if (size == BoardSize.Full)
            {
                const float pad = 18.7f;
                Line(k, labels, pad, top, 1, 0x145, 0x135, 0x37, 0x4A);
                Line(k, labels, pad, top + 1, 1, 0x47, 0x48, 0x49);
                Put(k, labels, 0x4E, pad + 3, top + 1, 1, 2);
                Line(k, labels, pad, top + 2, 1, 0x4B, 0x4C, 0x4D);
                Line(k, labels, pad, top + 3, 1, 0x4F, 0x50, 0x51);
                Put(k, labels, 0x11C, pad + 3, top + 3, 1, 2);
                Put(k, labels, 0x52, pad, top + 4, 2, 1);
                Put(k, labels, 0x53, pad + 2, top + 4, 1, 1);
            }

            float width = size == BoardSize.Full ? 22.7f : size == BoardSize.Tkl ? 18.35f : 15f;
            return new KeyLayout(size, iso, SizeTitles[(int)size] + (iso ? " ISO" : " ANSI"), width, top + 5, k);
        }

        // Keys of one width side by side from x; returns the x after the last.
        private static float Line(List<KeyDef> k, IDictionary<int, string> labels, float x, float y, float w, params int[] ids)
        {
            foreach (int id in ids)
            {
                Put(k, labels, id, x, y, w, 1);
                x += w;
            }
            return x;
        }

        private static void Put(List<KeyDef> k, IDictionary<int, string> labels, int id, float x, float y, float w, float h,
                                KeyShape shape = KeyShape.Normal)
        {
            string[] n = Names[id];
            string local;
            if (labels != null && labels.TryGetValue(id, out local)) n = new[] { local, local, n[2] };
            k.Add(new KeyDef
            {
                Id = id, Label = n[0], Short = n[1], Name = n[2], X = x, Y = y, W = w, H = h,
                Shape = id == FnId ? KeyShape.Fn : shape
            });
        }

        // ------------------------------------------------------------------ names

        /// <summary>The key's name; a character key's local legend where labels has one.</summary>
        public static string NameOf(int id, IDictionary<int, string> labels)
        {
            string local;
            if (labels != null && labels.TryGetValue(id, out local)) return local;
            return ExtraName(id);
        }

        /// <summary>The name of any key, also of one that the board lacks.</summary>
        public static string ExtraName(int id)
        {
            string[] n;
            return Names.TryGetValue(id, out n) ? n[2] : "Key 0x" + id.ToString("X2");
        }

        // ------------------------------------------------------------------ ids

        // Virtual-key code to id in the positions of a US layout. Keys whose id depends on the
        // extended bit or on the Shift side are handled in FromLegacy.
        private static readonly Dictionary<int, int> VkIds = new Dictionary<int, int>
        {
            { 0x08, 0x0E }, { 0x09, 0x0F }, { 0x13, 0x45 }, { 0x14, 0x3A }, { 0x1B, 0x01 }, { 0x20, 0x39 },
            { 0x2C, 0x137 }, { 0x5B, 0x15B }, { 0x5C, 0x15C }, { 0x5D, 0x15D }, { 0x5F, 0x15F },
            { 0x6A, 0x37 }, { 0x6B, 0x4E }, { 0x6D, 0x4A }, { 0x6E, 0x53 }, { 0x6F, 0x135 },
            { 0x90, 0x145 }, { 0x91, 0x46 },
            { 0xA0, 0x2A }, { 0xA1, 0x36 }, { 0xA2, 0x1D }, { 0xA3, 0x11D }, { 0xA4, 0x38 }, { 0xA5, 0x138 },
            { 0xA6, 0x16A }, { 0xA7, 0x169 }, { 0xA8, 0x167 }, { 0xA9, 0x168 }, { 0xAA, 0x165 }, { 0xAB, 0x166 },
            { 0xAC, 0x132 }, { 0xAD, 0x120 }, { 0xAE, 0x12E }, { 0xAF, 0x130 }, { 0xB0, 0x119 }, { 0xB1, 0x110 },
            { 0xB2, 0x124 }, { 0xB3, 0x122 }, { 0xB4, 0x16C }, { 0xB5, 0x16D }, { 0xB6, 0x16B }, { 0xB7, 0x121 },
            { 0xBA, 0x27 }, { 0xBB, 0x0D }, { 0xBC, 0x33 }, { 0xBD, 0x0C }, { 0xBE, 0x34 }, { 0xBF, 0x35 },
            { 0xC0, 0x29 }, { 0xDB, 0x1A }, { 0xDC, 0x2B }, { 0xDD, 0x1B }, { 0xDE, 0x28 }, { 0xE2, 0x56 },
        };

        // Keys that share a virtual-key code between the numpad (extended bit clear) and the
        // navigation block or arrows (bit set): the numpad's id; the other one adds 0x100.
        private static readonly Dictionary<int, int> PadIds = new Dictionary<int, int>
        {
            { 0x21, 0x49 }, { 0x22, 0x51 }, { 0x23, 0x4F }, { 0x24, 0x47 }, { 0x25, 0x4B }, { 0x26, 0x48 },
            { 0x27, 0x4D }, { 0x28, 0x50 }, { 0x2D, 0x52 }, { 0x2E, 0x53 }, { 0x0D, 0x1C }, { 0x11, 0x1D }, { 0x12, 0x38 },
        };

        private static readonly int[] DigitIds = { 0x0B, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A };
        private static readonly int[] NumpadIds = { 0x52, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49 };
        private const string LetterOrder = "QWERTYUIOP[]  ASDFGHJKL     ZXCVBNM";

        /// <summary>The id for WM_KEYDOWN / WM_KEYUP from the virtual-key code; lParam's extended
        /// bit and, for Shift, its scan code tell the sides apart. -1 for anything that is no key.</summary>
        public static int FromLegacy(int vk, long lParam)
        {
            bool extended = ((lParam >> 24) & 1) != 0;
            int id;
            if (vk == 0x10) return ((lParam >> 16) & 0xFF) == 0x36 ? 0x36 : 0x2A;
            if (PadIds.TryGetValue(vk, out id)) return extended ? id + 0x100 : id;
            if (vk == 0x0C) return 0x4C; // Clear: numpad 5 with Num Lock off
            if (VkIds.TryGetValue(vk, out id)) return id;
            if (vk >= 0x30 && vk <= 0x39) return DigitIds[vk - 0x30];
            if (vk >= 0x41 && vk <= 0x5A) return 0x10 + LetterOrder.IndexOf((char)vk);
            if (vk >= 0x60 && vk <= 0x69) return NumpadIds[vk - 0x60];
            if (vk >= 0x70 && vk <= 0x79) return 0x3B + vk - 0x70;
            if (vk == 0x7A || vk == 0x7B) return 0x57 + vk - 0x7A;
            if (vk >= 0x7C && vk <= 0x86) return 0x64 + vk - 0x7C;
            if (vk == 0x87) return 0x76;
            return -1;
        }

        /// <summary>The id for a raw keyboard report; -1 for the fake keys Windows inserts.</summary>
        public static int FromRaw(int makeCode, int flags, int vkey)
        {
            const int E0 = 2, E1 = 4;
            if (vkey == 0xFF) return -1;
            // Pause arrives as E1 1D and Num Lock without E0; both get FromLegacy's ids.
            if ((flags & E1) != 0 || vkey == 0x13) return 0x45;
            if (vkey == 0x90) return 0x145;
            // E0 2A and E0 36 are the shifts Windows wraps around navigation keys.
            if ((flags & E0) != 0 && (makeCode == 0x2A || makeCode == 0x36)) return -1;
            return makeCode + ((flags & E0) != 0 ? 0x100 : 0);
        }

        // ------------------------------------------------------------------ input language

        // Languages whose keyboards are ISO: most of Europe. Full names first, then languages.
        private static readonly string[] IsoCultures =
        {
            "en-GB", "en-IE", "de", "fr", "es", "it", "nl", "pt", "sv", "da", "nb", "nn", "no", "fi", "is",
            "et", "lv", "lt", "cs", "sk", "hu", "sl", "hr", "sr", "bs", "ro", "el", "tr", "ga", "cy", "mt",
        };

        /// <summary>Whether the layout's language uses ISO keyboards; lang is its display name.</summary>
        public static bool GuessIso(IntPtr hkl, out string lang)
        {
            lang = null;
            CultureInfo c;
            try { c = new CultureInfo((int)((long)hkl & 0xFFFF)); }
            catch (ArgumentException) { return false; }
            lang = c.DisplayName;
            return IsoCultures.Contains(c.Name, StringComparer.OrdinalIgnoreCase)
                || IsoCultures.Contains(c.TwoLetterISOLanguageName, StringComparer.OrdinalIgnoreCase);
        }

        // The ids of the character keys of the main block.
        private static readonly int[] CharacterIds =
        {
            0x29, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D,
            0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x2B,
            0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28,
            0x56, 0x2C, 0x2D, 0x2E, 0x2F, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35,
        };

        /// <summary>The legend of each character key in the layout, by id; keys the layout gives
        /// no character are left out.</summary>
        public static Dictionary<int, string> LocalLabels(IntPtr hkl)
        {
            const int ScanToVk = 1, KeepKeyboardState = 4;
            Dictionary<int, string> labels = new Dictionary<int, string>();
            byte[] state = new byte[256];
            StringBuilder buf = new StringBuilder(8);
            foreach (int id in CharacterIds)
            {
                int vk = InputNative.MapVirtualKeyEx(id, ScanToVk, hkl);
                if (vk == 0) continue;
                buf.Length = 0;
                int n = InputNative.ToUnicodeEx(vk, id, state, buf, buf.Capacity, KeepKeyboardState, hkl);
                // A dead key gives -1 and its character.
                string s = buf.ToString(0, Math.Min(Math.Abs(n), buf.Length)).Trim();
                if (s.Length > 0) labels[id] = s.ToUpper(CultureInfo.CurrentCulture);
            }
            return labels;
        }
    }
}
