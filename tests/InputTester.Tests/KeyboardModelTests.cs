/*
 * Checks the keyboard model: how KeyboardState counts presses, auto-repeat and chatter from timed
 * Down and untimed Up calls, how KeyTable maps legacy key messages and raw input to key ids and
 * builds board layouts, and how KeyboardCard lists pressed keys a board lacks. Key ids add 0x100
 * to E0 scan codes, as the Enter and numpad Enter cases show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LanmeLio.InputTester.Tests
{
    public class KeyboardModelTests
    {
        [Fact]
        public void ASecondPressUnder30MsIsChatterAndAt30MsItIsNot()
        {
            // Only Down carries a time, so gaps run press to press: 0x12 at 0, 29.9 and 59.9 gives
            // gaps of 29.9 (chatter) and 30 (not); 0x1E at 0, 30, 35 and 55 gives 30, 5 and 20, so
            // two chatters with a minimum of 5; 0x20 has one gap of exactly 30.
            KeyboardState s = new KeyboardState();
            s.Down(0x12, 0); s.Up(0x12);
            s.Down(0x12, 29.9); s.Up(0x12);
            s.Down(0x12, 59.9); s.Up(0x12);
            s.Down(0x1E, 0); s.Up(0x1E);
            s.Down(0x1E, 30); s.Up(0x1E);
            s.Down(0x1E, 35); s.Up(0x1E);
            s.Down(0x1E, 55); s.Up(0x1E);
            s.Down(0x20, 0); s.Up(0x20);
            s.Down(0x20, 30); s.Up(0x20);
            Assert.Equal(1, s.Stat(0x12).Chatter);
            Assert.Equal(29.9, s.Stat(0x12).MinGapMs, 3);
            Assert.Equal(2, s.Stat(0x1E).Chatter);
            Assert.Equal(5, s.Stat(0x1E).MinGapMs, 3);
            // With no chatter, 0x20 is left out of Chattering, and 0x1E with two chatters comes
            // before 0x12 with one.
            Assert.Equal(0, s.Stat(0x20).Chatter);
            // Worst first.
            Assert.Equal(new[] { 0x1E, 0x12 }, s.Chattering.Select(kv => kv.Key));
        }

        [Fact]
        public void AutoRepeatOfAHeldKeyIsNotAPress()
        {
            KeyboardState s = new KeyboardState();
            // Down returns true only for a new press, and repeated Down calls on a held key add to
            // neither Presses, Chatter nor TotalPresses.
            Assert.True(s.Down(0x12, 0));
            Assert.False(s.Down(0x12, 500));
            Assert.False(s.Down(0x12, 533));
            Assert.Equal(1, s.Stat(0x12).Presses);
            Assert.Equal(0, s.Stat(0x12).Chatter);
            Assert.Equal(1, s.TotalPresses);
            // ReleaseAll ends the held state, so the next Down counts again; Clear then drops
            // every stat and sets LastKey to -1.
            s.ReleaseAll();
            Assert.True(s.Down(0x12, 900));
            s.Clear();
            Assert.Equal(-1, s.LastKey);
            Assert.Null(s.Stat(0x12));
        }

        [Theory]
        [InlineData(0x0D, 0, 0x1C)]            // Enter
        [InlineData(0x0D, 1, 0x11C)]           // numpad Enter
        [InlineData(0x45, 0, 0x12)]            // E
        [InlineData(0x76, 0, 0x41)]            // F7
        [InlineData(0x13, 0, 0x45)]            // Pause
        [InlineData(0xE5, 0, -1)]              // VK_PROCESSKEY is no key
        public void LegacyKeysMapByVirtualKeyAndExtendedBit(int vk, int extended, int id)
        {
            // The lParam carries the extended flag at bit 24 and a repeat count of 1, as in a
            // Windows key message.
            Assert.Equal(id, KeyTable.FromLegacy(vk, (long)extended << 24 | 1));
        }

        [Fact]
        public void LegacyShiftSidesComeFromTheScanCode()
        {
            // For VK_SHIFT the side comes from the scan code in bits 16 to 23.
            Assert.Equal(0x36, KeyTable.FromLegacy(0x10, 0x36L << 16 | 1));
            Assert.Equal(0x2A, KeyTable.FromLegacy(0x10, 0x2AL << 16 | 1));
        }

        [Theory]
        [InlineData(0x1C, 0, 0x0D, 0x1C)]      // Enter
        [InlineData(0x1C, 2, 0x0D, 0x11C)]     // numpad Enter
        [InlineData(0x2A, 2, 0x10, -1)]        // fake shift around a navigation key
        [InlineData(0x2A, 0, 0x10, 0x2A)]      // left Shift
        [InlineData(0x1D, 4, 0x13, 0x45)]      // Pause (E1 1D), as FromLegacy gives it
        [InlineData(0x45, 0, 0x90, 0x145)]     // Num Lock, as FromLegacy gives it
        [InlineData(0x12, 0, 0xFF, -1)]        // vkey 0xFF
        public void RawKeysMapByMakeCodeAndE0(int make, int flags, int vkey, int id)
        {
            // Flags use the raw input bits E0 = 2 and E1 = 4; an E0 0x2A maps to -1, and Pause and
            // Num Lock must match FromLegacy so both input paths give one id.
            Assert.Equal(id, KeyTable.FromRaw(make, flags, vkey));
        }

        [Fact]
        public void BoardsHoldTheirKeys()
        {
            // The ISO board adds testable key 0x56 and gives 0x1C the IsoEnter shape.
            KeyLayout full = KeyTable.Build(BoardSize.Full, false, null), iso = KeyTable.Build(BoardSize.Full, true, null);
            Assert.Equal(104, full.TestableCount);
            Assert.Equal(105, iso.TestableCount);
            Assert.True(iso.Contains(0x56) && !full.Contains(0x56));
            Assert.Equal(KeyShape.IsoEnter, iso.Keys.Single(k => k.Id == 0x1C).Shape);
            Assert.Equal(22.7f, full.Width, 3);
            Assert.Equal(6.35f, full.Height, 3);
            // No two keys of a board overlap.
            foreach (KeyLayout b in new[] { full, iso, KeyTable.Build(BoardSize.Tkl, true, null), KeyTable.Build(BoardSize.Laptop, false, null) })
                foreach (KeyDef k in b.Keys.Where(k => k.Shape != KeyShape.IsoEnter))
                    Assert.DoesNotContain(b.Keys, o => o != k && o.Shape != KeyShape.IsoEnter && o.X < k.X + k.W - 0.01 && k.X < o.X + o.W - 0.01 && o.Y < k.Y + k.H - 0.01 && k.Y < o.Y + o.H - 0.01);

            // The map overrides the label of id 0x10; the Fn key is drawn but not testable, and
            // ids 348, 0x4C and 0x147 are absent.
            KeyLayout laptop = KeyTable.Build(BoardSize.Laptop, false, new Dictionary<int, string> { { 0x10, "A" } });
            Assert.Equal(KeyShape.Fn, laptop.Keys.Single(k => k.Name == "Fn").Shape);
            Assert.DoesNotContain(laptop.Testable, k => k.Shape == KeyShape.Fn);
            Assert.False(laptop.Contains(348) || laptop.Contains(0x4C) || laptop.Contains(0x147));
            Assert.Equal("A", laptop.Keys.Single(k => k.Id == 0x10).Label);
            Assert.Equal("A", KeyTable.NameOf(0x10, new Dictionary<int, string> { { 0x10, "A" } }));
        }

        [Fact]
        public void KeysTheBoardLacksAreListedAsExtrasWithNames()
        {
            KeyboardCard card = new KeyboardCard(new LanmeLio.Kit.Theme(96));
            KeyboardState s = new KeyboardState();
            // 0x12 is on the TKL board, so only the other three are extras, and ExtraName falls
            // back to a hex form for an unnamed id.
            foreach (int id in new[] { 0x4C, 0x12, 0x120, 0x1A5 }) { s.Down(id, 0); s.Up(id); }
            card.SetState(s);
            card.SetLayout(KeyTable.Build(BoardSize.Tkl, false, null), null);
            Assert.Equal(new[] { 0x4C, 0x120, 0x1A5 }, card.Extras());
            Assert.Equal(new[] { "Num 5", "Mute", "Key 0x1A5" }, card.Extras().Select(KeyTable.ExtraName));
        }

        [Fact]
        public void TheLayoutLanguageDecidesIso()
        {
            string lang;
            // The low word of the layout handle is the language id: 0x0409 gives no ISO guess,
            // 0x0809 and 0x0407 do, and the language name comes back through the out parameter.
            Assert.False(KeyTable.GuessIso((IntPtr)0x04090409, out lang));
            Assert.Equal("English (United States)", lang);
            Assert.True(KeyTable.GuessIso((IntPtr)0x08090809, out lang));
            Assert.Equal("English (United Kingdom)", lang);
            Assert.True(KeyTable.GuessIso((IntPtr)0x04070407, out lang));
            Assert.StartsWith("German", lang);
        }
    }
}
