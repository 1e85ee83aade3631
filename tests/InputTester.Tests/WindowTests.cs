/*
 * Drives the Tester window end to end. Each test opens a MainWindow from arguments and feeds it
 * input in one of two ways: as window messages passed to its message filter or to a card's
 * WndProc, or as real X events made with XTest on a second display connection. The test then reads
 * private fields of the window and its cards by reflection to check keyboard, mouse and layout
 * state. Input runs the event maker on a worker thread while the UI thread pumps messages, then
 * pumps a while longer so the periodic tick has run before anything is asserted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

// The windows share one X display and one active form: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.InputTester.Tests
{
    /// <summary>The jobs as the program joins them: Program.Main's arguments, MainWindow's message
    /// filter, raw input and the cards' own message handling. They need a display with a window
    /// manager, XTest (libxtst6) for the raw input and setxkbmap for the layout.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Runs once, before the first test opens a window.
        /// </summary>
        static WindowTests() { AppInfo.Init("Tester", "input", "1.0"); }

        // Opens the window as Program.Main does and waits until it is active and ready.
        private static MainWindow Open(params string[] args)
        {
            MainWindow w = new MainWindow(KitProgram.HasFlag(args, "--demo"), KitProgram.Option(args, "--layout"));
            w.Show();
            DateTime end = DateTime.Now.AddSeconds(10);
            // Loops until the window is the active form and its private collecting flag is false,
            // or until 10 seconds have passed. Activate is repeated on each pass in case the
            // window manager has not yet given focus. If time ran out, the Assert.Same below fails
            // the test.
            while (DateTime.Now < end && (Form.ActiveForm != w || Get<bool>(w, "collecting")))
            {
                w.Activate();
                Application.DoEvents();
            }
            Assert.Same(w, Form.ActiveForm);
            return w;
        }

        private static T Get<T>(object o, string field)
        {
            // A misspelt field name gives a null FieldInfo, so GetValue throws and the test fails.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static Message Key(MainWindow w, int msg, int vk)
        {
            // 0x100 is WM_KEYDOWN and 0x101 WM_KEYUP. Down gets lParam 1, a repeat count of one.
            // Up gets 0xC0000001, which also sets bit 30 (was down) and bit 31 (released);
            // unchecked is needed because that constant exceeds int.MaxValue.
            return Message.Create(w.Handle, msg, (IntPtr)vk, (IntPtr)(msg == 0x100 ? 1 : unchecked((int)0xC0000001)));
        }

        /// <summary>
        /// Returns whether the window consumed the message, which the first test asserts for a key
        /// down.
        /// </summary>
        private static bool Filter(MainWindow w, Message m) { return w.PreFilterMessage(ref m); }

        // Input made on the X server with XTest, as a mouse and a keyboard make it.
        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeRelativeMotionEvent(IntPtr display, int dx, int dy, ulong delay);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr display, int button, bool press, ulong delay);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, int keycode, bool press, ulong delay);

        // Makes the input on a connection of its own while the window handles its messages, then
        // lets the window's 150 ms tick run.
        private static void Input(Action<IntPtr> make)
        {
            // A null name opens the display named by DISPLAY. The worker thread uses this
            // connection until it ends, and the connection is closed only after the tick has run.
            IntPtr d = XOpenDisplay(null);
            Thread t = new Thread(() => make(d));
            t.Start();
            while (t.IsAlive) Application.DoEvents();
            LetTheTickRun();
            XCloseDisplay(d);
        }

        private static void LetTheTickRun()
        {
            // 400 ms covers more than two of the window's ticks.
            for (DateTime end = DateTime.Now.AddMilliseconds(400); DateTime.Now < end;) Application.DoEvents();
        }

        [Fact]
        public void KeysTypedInTheWindowAreCountedOnceAndReleased()
        {
            using (MainWindow w = Open())
            {
                Assert.True(Filter(w, Key(w, 0x100, 0x45)));   // E down
                Filter(w, Key(w, 0x100, 0x45));                 // auto-repeat
                Filter(w, Key(w, 0x100, 0x10));                 // Shift down, E still held
                KeyboardState keys = Get<KeyboardState>(w, "keys");
                // E and Shift together make two; the repeated E down adds no held key.
                Assert.Equal(2, keys.MaxHeld);
                Filter(w, Key(w, 0x101, 0x45));
                Filter(w, Key(w, 0x101, 0x10));
                // Stats are kept by scan code: virtual key 0x45 (E) becomes 0x12 and Shift 0x10
                // becomes 0x2A. Presses stays 1 despite the repeated down.
                Assert.Equal(1, keys.Stat(0x12).Presses);
                Assert.True(keys.IsTested(0x2A));
                Assert.Empty(keys.Held);
                Assert.Equal(0x2A, keys.LastKey);
                // A fast second E is chatter: once the result cards have grown, the scroll range
                // still reaches the last card.
                Filter(w, Key(w, 0x100, 0x45));
                Filter(w, Key(w, 0x101, 0x45));
                // The tick must run so the chatter result has grown the cards before the scroll
                // range is read.
                LetTheTickRun();
                ToolsCard last = Get<ToolsCard>(w, "tools");
                Panel area = (Panel)last.Parent;
                Assert.Single(keys.Chattering);
                // AutoScrollPosition.Y is zero or negative, so subtracting it gives the card's
                // bottom in content coordinates: scrolled 200 px with Bottom 500 gives 700.
                Assert.True(area.VerticalScroll.Maximum >= last.Bottom - area.AutoScrollPosition.Y);
            }
        }

        [Fact]
        public void ClicksInTheMouseBoxCountAndAFastSecondClickIsADouble()
        {
            using (MainWindow w = Open())
            {
                MouseButtonsCard card = Get<MouseButtonsCard>(w, "buttons");
                // WndProc is protected, so reflection delivers messages straight to the card, as
                // it would receive them, without a real pointer.
                MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // lParam packs y into the high word and x = 60 into the low word. 0x201/0x202 are
                // left down/up and 0x204 is right down; the two left clicks are sent back to back,
                // fast enough to be a double.
                Action<int, int> send = (msg, y) => wndProc.Invoke(card, new object[] { Message.Create(card.Handle, msg, IntPtr.Zero, (IntPtr)((y << 16) | 60)) });
                send(0x201, 120);
                send(0x202, 120);
                send(0x201, 120);
                send(0x202, 120);
                send(0x204, 5);   // a right press above the box does not count
                ButtonStat left = Get<MouseState>(w, "mouse").Buttons[0];
                Assert.Equal(2, left.Presses);
                Assert.Equal(1, left.Doubles);
                Assert.False(left.Held);
                Assert.Equal(0, Get<MouseState>(w, "mouse").Buttons[1].Presses);
            }
        }

        [Fact]
        public void RawKeysLightTheirOwnKeysAndNoneStaysHeld()
        {
            using (MainWindow w = Open())
            {
                // X keycodes of Enter, as the first key typed, Home, Left and E. None lights its
                // numpad twin: Num Enter, Num 7 or Num 4.
                Input(d =>
                {
                    foreach (int key in new[] { 36, 110, 113, 26 })
                        foreach (bool press in new[] { true, false }) { XTestFakeKeyEvent(d, key, press, 0); XFlush(d); Thread.Sleep(50); }
                });
                KeyboardState keys = Get<KeyboardState>(w, "keys");
                // Extended keys carry 0x100 on their scan code: Home 0x147 against Num 7 0x47,
                // Left 0x14B against Num 4 0x4B, Enter 0x1C against Num Enter 0x11C.
                int[] own = { 0x1C, 0x147, 0x14B, 0x12 }, twins = { 0x11C, 0x47, 0x4B };
                // Equality with the filtered array means all four own keys were tested.
                Assert.Equal(own, own.Where(keys.IsTested));
                Assert.DoesNotContain(twins, keys.IsTested);
                Assert.Empty(keys.Held);
            }
        }

        [Fact]
        public void RawMotionOverThePadMeasuresTheRateAndADragTheDpi()
        {
            using (MainWindow w = Open())
            {
                // The pad is scrolled into view first so the screen point computed from it lies
                // over the pad.
                PollingCard pad = Get<PollingCard>(w, "polling");
                ((ScrollableControl)pad.Parent).ScrollControlIntoView(pad);
                // 40 px inside the pad's drawing area, below its title.
                System.Drawing.Point start = pad.PointToScreen(new System.Drawing.Point(pad.Pad + 40, pad.Pad + pad.TitleHeight + 40));
                Input(d =>
                {
                    XTestFakeMotionEvent(d, -1, start.X, start.Y, 0);
                    // 2500 moves about 1 ms apart, ten of +3 then ten of -3, keep the pointer near
                    // start while streaming motion to the rate meter.
                    for (int i = 0; i < 2500; i++) { XTestFakeRelativeMotionEvent(d, i % 20 < 10 ? 3 : -3, 0, 0); XFlush(d); Thread.Sleep(1); }
                    // A drag follows. Holding the left button, 200 moves of 5 give 1000 counts,
                    // the LastCounts asserted below. The 200 ms pauses keep press and release
                    // apart from the motion.
                    XTestFakeButtonEvent(d, 1, true, 0);
                    XFlush(d);
                    Thread.Sleep(200);
                    for (int i = 0; i < 200; i++) { XTestFakeRelativeMotionEvent(d, 5, 0, 0); XFlush(d); Thread.Sleep(1); }
                    Thread.Sleep(200);
                    XTestFakeButtonEvent(d, 1, false, 0);
                    XFlush(d);
                });
                Assert.True(Get<MouseState>(w, "mouse").Poll.HasResult);
                Assert.Equal(1000, Get<DragMeter>(w, "drag").LastCounts);
            }
        }

        [Fact]
        public void TheLayoutOptionChoosesTheBoard()
        {
            using (MainWindow w = Open("--layout", "tkl-iso"))
            {
                // "tkl-iso" selects the Tkl size in its ISO form.
                KeyLayout board = Get<KeyboardCard>(w, "keyboard").BoardLayout;
                Assert.Equal(BoardSize.Tkl, board.Size);
                Assert.True(board.Iso);
            }
        }

        [Fact]
        public void TheDisplaysKeyboardLayoutGivesTheBoardAndItsLegends()
        {
            // Waits for setxkbmap to finish so the window opens under the new layout. The finally
            // block restores us even when an assertion fails, so later tests see the US layout.
            Action<string> layout = name => Process.Start(new ProcessStartInfo("setxkbmap", "-layout " + name) { UseShellExecute = false }).WaitForExit();
            layout("de");
            try
            {
                using (MainWindow w = Open())
                {
                    KeyLayout board = Get<KeyboardCard>(w, "keyboard").BoardLayout;
                    Assert.True(board.Iso);
                    // Z and Y swapped, a letter of its own, and the dead keys' accents.
                    Assert.Equal(new[] { "Z", "Y", "ß", "Ü", "^", "´" },
                                 new[] { 0x15, 0x2C, 0x0C, 0x1A, 0x29, 0x0D }.Select(id => board.Keys.Single(k => k.Id == id).Label));
                }
            }
            finally
            {
                layout("us");
            }
        }

        [Fact]
        public void ThePickerSwitchesTheBoard()
        {
            using (MainWindow w = Open())
            {
                KeyboardCard card = Get<KeyboardCard>(w, "keyboard");
                // A left click at the middle of a picker segment, as the card receives it.
                Action<string, int> click = (segments, i) =>
                {
                    // Compute is private; it is rerun at the card's current width to get the
                    // segment rectangles, which are read from the returned object by field name.
                    object geo = typeof(KeyboardCard).GetMethod("Compute", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(card, new object[] { card.Width });
                    Rectangle r = ((List<Rectangle>)geo.GetType().GetField(segments).GetValue(geo))[i];
                    typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(card, new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
                };
                // The third size segment gives Laptop ANSI, then the second form segment switches
                // it to ISO, keeping the size.
                click("SizeSegs", 2);
                Assert.Equal("Laptop ANSI", card.BoardLayout.Title);
                click("FormSegs", 1);
                Assert.Equal("Laptop ISO", card.BoardLayout.Title);
            }
        }

        [Fact]
        public void TheDemoShowsSampleResultsAndIgnoresTyping()
        {
            using (MainWindow w = Open("--demo"))
            {
                KeyboardState keys = Get<KeyboardState>(w, "keys");
                // Demo mode starts with a sample chatter on scan 0x12. F7 (virtual key 0x76) sent
                // through the filter still leaves its scan code 0x41 untested.
                Assert.Equal(0x12, keys.Chattering[0].Key);
                Assert.False(keys.IsTested(0x41));
                Filter(w, Key(w, 0x100, 0x76));
                Assert.False(keys.IsTested(0x41));
                // Rounds the measured DPI to the nearest 50: 1612 / 50 = 32.24, which rounds to
                // 32, giving 1600.
                Assert.Equal(1600, Math.Round(Get<DragMeter>(w, "drag").Dpi / 50) * 50);
                Assert.Equal(1000, Get<MouseState>(w, "mouse").Poll.ClassHz);
            }
        }
    }
}
