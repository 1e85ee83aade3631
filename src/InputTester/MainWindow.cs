/*
 * Runs a keyboard and mouse tester. Input is captured only while this form is active and is
 * collected into a KeyboardState, a MouseState and a DragMeter, which are then summarized into
 * stat cards, result lists and next-step suggestions. Keys come from raw input (WM_INPUT through
 * WndProc) once any raw keyboard packet has arrived; until then they come from legacy key messages
 * caught in PreFilterMessage. Wheel messages are also caught there, and button clicks arrive
 * through the buttons card's callback. Input handlers only set dirty flags, and a 150 ms timer
 * turns those flags into at most one UpdateAll per tick. Demo mode swaps in canned state and makes
 * every input path ignore real input; StartReal and EnterDemo switch between the modes, and each
 * one rebinds the new state objects to the cards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.InputTester
{
    /// <summary>
    /// The IMessageFilter half is live from the constructor, where the filter is added, until
    /// OnFormClosed, where it is removed. Application.AddMessageFilter routes every message of this
    /// UI thread through PreFilterMessage, not just this form's messages.
    /// </summary>
    internal sealed class MainWindow : AppWindow, IMessageFilter
    {
        /// <summary>
        /// Passed to AddStandardButtons, which builds the standard header buttons from this path.
        /// </summary>
        private const string SitePath = "/apps/keyboard-mouse-tester";

        /// <summary>
        /// Win32 window message numbers. PreFilterMessage dispatches on the key, char and wheel
        /// messages; WndProc dispatches on WM_INPUT.
        /// </summary>
        private const int WM_INPUT = 0x00FF;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_CHAR = 0x0102;
        private const int WM_DEADCHAR = 0x0103;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int WM_SYSCHAR = 0x0106;
        private const int WM_SYSDEADCHAR = 0x0107;
        private const int WM_MOUSEWHEEL = 0x020A;
        private const int WM_MOUSEHWHEEL = 0x020E;

        /// <summary>
        /// Bit masks tested against RawPacket fields. KeyBreak on KeyFlags marks a key release.
        /// LeftButtonDown and LeftButtonUp are tested on ButtonFlags. MouseAbsolute on MouseFlags
        /// means LastX and LastY are positions rather than deltas.
        /// </summary>
        private const int KeyBreak = 1;
        private const int LeftButtonDown = 1;
        private const int LeftButtonUp = 2;
        private const int MouseAbsolute = 1;

        /// <summary>
        /// Not readonly, because StartReal and EnterDemo flip it. Every input path checks it, so
        /// real input never changes the demo state.
        /// </summary>
        private bool demo;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so OnTick reads the same fields as the
        /// input handlers without locking.
        /// </summary>
        private readonly Timer timer = new Timer();

        private readonly NoticeCard notice;
        private readonly StatCard keysStat, kbStat, mouseStat, pollStat;
        private readonly KeyboardCard keyboard;
        private readonly MouseButtonsCard buttons;
        private readonly PollingCard polling;
        private readonly ItemsCard kbResults, mouseResults, next;
        private readonly ToolsCard tools;

        /// <summary>
        /// info is what the window displays: realInfo in real mode, or DemoMachine() in demo.
        /// realInfo stays null until MachineInfo.Collect succeeds. collecting blocks a second
        /// background collection if StartReal runs again before the first one finishes.
        /// </summary>
        private MachineInfo info, realInfo;
        private bool collecting;

        /// <summary>
        /// These objects are replaced by StartReal and LoadDemo. BindStates must run after any
        /// replacement, or the cards keep drawing the old objects.
        /// </summary>
        private KeyboardState keys = new KeyboardState();
        private MouseState mouse = new MouseState();
        private DragMeter drag = new DragMeter();

        /// <summary>
        /// layout is rebuilt from size, iso and labels by ApplyLayout. userPicked becomes true when
        /// the layout comes from the picker or the command-line argument; after that, language
        /// detection and machine info leave size and iso alone.
        /// </summary>
        private KeyLayout layout;
        private BoardSize size;
        private bool iso;
        private bool userPicked;
        private Dictionary<int, string> labels;
        private string detectedText;

        /// <summary>
        /// rawOk records whether raw input registration worked. rawKeyboardSeen flips on the first
        /// raw keyboard packet and then stops legacy key messages from producing key events, so
        /// each keystroke is counted once.
        /// </summary>
        private bool rawOk;
        private bool rawKeyboardSeen;

        /// <summary>
        /// dirty and pollDirty are set by the input handlers and cleared by OnTick. The three
        /// signatures hold the text last pushed to each results card, for SetIfChanged. hadExtras
        /// remembers whether any extra keys were present, so that a change in it forces a relayout.
        /// </summary>
        private bool dirty, pollDirty;
        private string kbSig, mouseSig, nextSig;
        private bool hadExtras;

        /// <summary>
        /// Only builds the cards and parses the layout argument. Input capture needs the handle
        /// (OnHandleCreated), and the real or demo mode plus the timer start in OnShown.
        /// </summary>
        public MainWindow(bool demo, string layoutArg) : base(MarkStyle.Input)
        {
            this.demo = demo;
            PrivacyText = "Keystrokes, clicks and mouse movement are only shown in this window while it is active. Nothing is logged, saved to disk or sent — there are no global hooks and the app has no network access besides opening lanmelio.com pages in your browser. The laptop model (maker and model name) is only added to those links.";
            InitialSize = new Size(1280, 860);

            AddHeaderButton("Reset", Glyphs.Refresh, ButtonKind.Secondary, "Clear all results and start over", Reset);
            AddStandardButtons(SitePath);

            notice = new NoticeCard(T);

            keysStat = new StatCard(T, "Keys tested");
            kbStat = new StatCard(T, "Keyboard");
            mouseStat = new StatCard(T, "Mouse");
            pollStat = new StatCard(T, "Polling rate");

            keyboard = new KeyboardCard(T);
            // Ignored in demo mode. A real pick sets userPicked, so later language or machine-info
            // detection will not override the chosen size and ISO setting.
            keyboard.LayoutPicked = (s, i) =>
            {
                if (this.demo) return;
                userPicked = true;
                size = s;
                iso = i;
                ApplyLayout();
            };

            buttons = new MouseButtonsCard(T);
            buttons.ButtonEvent = OnMouseButton;

            polling = new PollingCard(T);

            kbResults = new ItemsCard(T, "Keyboard results") { Span = 6 };
            mouseResults = new ItemsCard(T, "Mouse results") { Span = 6 };
            next = new ItemsCard(T, "What to do next");
            tools = new ToolsCard(T, this);

            // Runs after the cards exist but before any layout is built; it only sets size, iso
            // and userPicked.
            ParseLayoutArg(layoutArg);

            // 150 ms caps the summary refresh at roughly six to seven updates per second, however
            // fast input arrives.
            timer.Interval = 150;
            timer.Tick += delegate { OnTick(); };
            Application.AddMessageFilter(this);
        }

        /// <summary>
        /// Any non-empty argument counts as a user pick, even one that matches nothing, which gives
        /// a Full ANSI board. "laptop" wins over "tkl" or "tenkey", and "iso" is checked on its
        /// own. For example, "TKL-ISO" lowercases to "tkl-iso", which gives size Tkl and iso true.
        /// </summary>
        private void ParseLayoutArg(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return;
            string a = arg.ToLowerInvariant();
            userPicked = true;
            size = a.Contains("laptop") ? BoardSize.Laptop : (a.Contains("tkl") || a.Contains("tenkey")) ? BoardSize.Tkl : BoardSize.Full;
            iso = a.Contains("iso");
        }

        /// <summary>
        /// Raw input registration needs a window handle, so it happens here. If it fails, rawOk is
        /// false, the polling card is told, and keys keep coming from legacy messages because
        /// rawKeyboardSeen never becomes true.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            rawOk = InputNative.Register(Handle);
            polling.RawAvailable = rawOk;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            InputNative.Unregister();
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Listening starts from whether the form is already active when it is shown, and later
        /// tracks OnActivated and OnDeactivate. The mode is entered before the timer starts, so the
        /// first tick already has a layout.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            keyboard.Listening = ActiveForm == this;
            if (demo) EnterDemo(); else StartReal();
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            Application.RemoveMessageFilter(this);
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            keyboard.Listening = true;
            keyboard.Invalidate();
        }

        /// <summary>
        /// Once the window is inactive, key-up and button-up input is no longer processed, so
        /// everything held is released here and any drag is stopped. Without this, keys and buttons
        /// would show as stuck after switching away.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            keyboard.Listening = false;
            if (!demo)
            {
                keys.ReleaseAll();
                mouse.ReleaseAll();
                drag.Stop();
                buttons.Invalidate();
                polling.Invalidate();
                dirty = true;
            }
            keyboard.Invalidate();
        }

        /// <summary>
        /// A new input language can change the key labels and the ISO guess, so both are
        /// re-detected and the layout is rebuilt. Demo mode uses default labels and skips this.
        /// </summary>
        protected override void OnInputLanguageChanged(InputLanguageChangedEventArgs e)
        {
            base.OnInputLanguageChanged(e);
            if (demo) return;
            DetectLanguage();
            ApplyLayout();
        }
        /// <summary>
        /// Fresh state objects throw away any demo data. info may still be null here on the first
        /// run, and the board size then falls back to Full until machine info arrives.
        /// </summary>
        private void StartReal()
        {
            demo = false;
            keyboard.Demo = polling.Demo = false;
            keys = new KeyboardState();
            mouse = new MouseState();
            drag = new DragMeter();
            BindStates();
            info = realInfo;
            if (!userPicked) size = (info != null && info.IsLaptop) ? BoardSize.Laptop : BoardSize.Full;
            DetectLanguage();

            notice.Set(Tone.Info, "Press every key, then click, double-click and scroll in the mouse box. Keystrokes are only shown in this window while it is active — nothing is logged, saved or sent.", "Show demo", EnterDemo);
            // Builds the layout without a relayout; ShowAll and UpdateAll(true) then place the
            // cards and fill them.
            ApplyLayout(false);
            ShowAll();
            UpdateAll(true);

            // Machine info is collected in the background at most once successfully. Every path
            // ends in ContentReady: success, failure, or info that is already known. After a
            // failure realInfo stays null, so the next StartReal tries again.
            if (realInfo == null && !collecting)
            {
                collecting = true;
                RunAsync(() => MachineInfo.Collect(), m =>
                {
                    collecting = false;
                    realInfo = m;
                    // If the user entered demo mode while collection was running, only realInfo is
                    // stored; the next StartReal picks it up.
                    if (!demo)
                    {
                        info = m;
                        // This only upgrades the size to Laptop; a non-laptop result never changes
                        // a size already set.
                        if (!userPicked && m.IsLaptop) size = BoardSize.Laptop;
                        ApplyLayout();
                        UpdateAll(true);
                    }
                    ContentReady();
                }, ex =>
                {
                    collecting = false;
                    KitProgram.LogError(ex);
                    ContentReady();
                });
            }
            else ContentReady();
        }

        /// <summary>
        /// size and iso must be settled before LoadDemo, which builds its sample layout from them.
        /// With labels set to null, KeyTable uses its default labels. With detectedText set to
        /// null, no detection guess is shown.
        /// </summary>
        private void EnterDemo()
        {
            demo = true;
            keyboard.Demo = polling.Demo = true;
            if (!userPicked)
            {
                size = BoardSize.Full;
                iso = false;
            }
            LoadDemo();
            BindStates();
            info = DemoMachine();
            labels = null;
            detectedText = null;

            notice.Set(Tone.Info, "Demo data — a sample test with two keys never pressed, a chattering E key and a 1000 Hz mouse whose left button double-clicks by itself. Your own keys and clicks are not used in the demo.", "Test my keyboard", ExitDemo);
            ApplyLayout(false);
            ShowAll();
            // Runs after ShowAll, so the polling card is already on screen when its demo trail is
            // drawn.
            polling.DemoTrail();
            UpdateAll(true);
            ContentReady();
        }

        /// <summary>
        /// Resets an unpicked size to Full. StartReal may then switch it to Laptop from the real
        /// machine info.
        /// </summary>
        private void ExitDemo()
        {
            if (!userPicked) size = BoardSize.Full;
            StartReal();
        }

        /// <summary>
        /// In demo mode, Reset leaves the demo instead of clearing it. In real mode the same state
        /// objects are cleared in place and rebound, and UpdateAll(true) forces every card to
        /// refresh.
        /// </summary>
        private void Reset()
        {
            if (demo) { ExitDemo(); return; }
            keys.Clear();
            mouse.Clear();
            drag.LastCounts = 0;
            BindStates();
            UpdateAll(true);
        }

        private void BindStates()
        {
            keyboard.SetState(keys);
            buttons.SetState(mouse);
            polling.SetMeters(mouse.Poll, drag);
        }

        private void ShowAll()
        {
            ShowCards(
                notice, keysStat, kbStat, mouseStat, pollStat,
                keyboard, buttons, polling,
                kbResults, mouseResults, next, tools);
        }

        /// <summary>
        /// GetKeyboardLayout(0) reads the input layout of the calling UI thread. The ISO guess only
        /// replaces iso when the user has not picked a layout. A null lang falls back to "your
        /// input language" in the detection text.
        /// </summary>
        private void DetectLanguage()
        {
            IntPtr hkl = InputNative.GetKeyboardLayout(0);
            string lang;
            bool isIso = KeyTable.GuessIso(hkl, out lang);
            labels = KeyTable.LocalLabels(hkl);
            if (!userPicked) iso = isIso;
            detectedText = (isIso ? "ISO" : "ANSI") + " layout guessed from " + (lang ?? "your input language");
        }

        private void ApplyLayout() { ApplyLayout(true); }

        /// <summary>
        /// hadExtras is taken from the new layout, so the next UpdateAll only reflows when extra
        /// keys actually appear or disappear later. Callers that pass false run ShowAll and
        /// UpdateAll(true) themselves.
        /// </summary>
        private void ApplyLayout(bool relayout)
        {
            layout = KeyTable.Build(size, iso, labels);
            keyboard.SetLayout(layout, labels);
            keyboard.DetectedText = (userPicked || demo) ? null : detectedText;
            hadExtras = keyboard.Extras().Count > 0;
            if (relayout)
            {
                Relayout();
                UpdateAll(true);
            }
        }

        /// <summary>
        /// True for the form itself and for any descendant window. It is false before the handle
        /// exists, so no message is claimed during construction.
        /// </summary>
        private bool IsOurs(IntPtr hwnd)
        {
            return IsHandleCreated && (hwnd == Handle || InputNative.IsChild(Handle, hwnd));
        }

        private bool Capturing(IntPtr hwnd)
        {
            return ActiveForm == this && IsOurs(hwnd);
        }

        /// <summary>
        /// Returning true removes a message from dispatch, so no control sees it. While this window
        /// is active, key and character messages are swallowed, and legacy key messages feed the
        /// test only until raw input takes over. Alt+F4 key-downs are passed on so the window can
        /// still be closed. Wheel messages count only when the cursor is inside the mouse box; they
        /// are swallowed there even in demo mode, so the zone never scrolls the window.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_KEYDOWN:
                case WM_KEYUP:
                case WM_SYSKEYDOWN:
                case WM_SYSKEYUP:
                    if (!Capturing(m.HWnd)) return false;
                    if (!demo && !rawKeyboardSeen) LegacyKey(ref m);
                    // Alt must not open the menu bar or focus it.
                    if (m.Msg == WM_SYSKEYDOWN && ((long)m.WParam & 0xFFFF) == 0x73 /* VK_F4 closes, as usual */)
                        return false;
                    return true;

                case WM_SYSCHAR:
                case WM_SYSDEADCHAR:
                case WM_CHAR:
                case WM_DEADCHAR:
                    return Capturing(m.HWnd);

                case WM_MOUSEWHEEL:
                case WM_MOUSEHWHEEL:
                    if (!IsOurs(m.HWnd) || !buttons.ZoneContainsScreen(Control.MousePosition)) return false;
                    if (!demo)
                    {
                        // The wheel delta is the signed high word of WParam. For example,
                        // 0x00780000 gives +120, and 0xFF880000 gives 0xFF88, which casts to short
                        // as -120. The sign also picks the flash direction.
                        int v = (short)(((long)m.WParam >> 16) & 0xFFFF);
                        if (m.Msg == WM_MOUSEWHEEL)
                        {
                            mouse.Wheel(v, Clock.Now);
                            buttons.FlashWheel(Math.Sign(v));
                        }
                        else mouse.Tilt(v);
                        buttons.Invalidate();
                        dirty = true;
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// vk is the low word of WParam. FromLegacy also reads lParam, so the same vk can map to
        /// different ids. Print Screen is turned into a full press and release unless that id is
        /// already held, so a lone key-up still marks the key as tested.
        /// </summary>
        private void LegacyKey(ref Message m)
        {
            int vk = (int)((long)m.WParam & 0xFFFF);
            bool up = m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP;
            int id = KeyTable.FromLegacy(vk, (long)m.LParam);
            // Print Screen arrives as a key-up only.
            if (vk == 0x2C /* VK_SNAPSHOT */ && up && !keys.Held.Contains(id))
            {
                KeyEvent(id, true, Clock.Now);
                KeyEvent(id, false, Clock.Now);
                return;
            }
            KeyEvent(id, !up, Clock.Now);
        }

        /// <summary>
        /// The timestamp is taken when the message arrives, before base processing, so the poll
        /// intervals reflect arrival time.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_INPUT) OnRawInput(m.LParam, Clock.Now);
            base.WndProc(ref m);
        }

        /// <summary>
        /// Keyboard packets are used only while this form is active; a key is down when the
        /// KeyBreak bit is clear. Mouse packets are dropped in demo mode, when inactive, or when
        /// they carry neither motion nor a left-button change. Other buttons reach the test through
        /// the buttons card.
        /// </summary>
        private void OnRawInput(IntPtr h, double t)
        {
            RawPacket p;
            if (!InputNative.Read(h, out p)) return;

            if (p.IsKeyboard)
            {
                if (ActiveForm != this) return;
                rawKeyboardSeen = true;
                KeyEvent(KeyTable.FromRaw(p.MakeCode, p.KeyFlags, p.VKey), (p.KeyFlags & KeyBreak) == 0, t);
                return;
            }
            if (!p.IsMouse || demo || ActiveForm != this) return;

            bool motion = p.LastX != 0 || p.LastY != 0;
            bool pressed = (p.ButtonFlags & (LeftButtonDown | LeftButtonUp)) != 0;
            if (!motion && !pressed) return;

            // Whether a sample lies in the pad is judged from the cursor position at handling
            // time, not from the packet.
            bool inPad = polling.PadContainsScreen(Control.MousePosition);
            // Start the drag before the sample is counted.
            if ((p.ButtonFlags & LeftButtonDown) != 0)
            {
                // The drag remembers whether it began inside the pad. The motion check below
                // relies on drag.Measuring, so a drag can keep counting samples after the cursor
                // leaves the pad.
                drag.Start(inPad);
                polling.Invalidate();
            }
            bool abs = (p.MouseFlags & MouseAbsolute) != 0;
            // Only relative deltas are summed; absolute packets carry positions, which would
            // distort the distance.
            if (motion && drag.Active && !abs) { drag.Dx += p.LastX; drag.Dy += p.LastY; }
            if (motion)
            {
                if (inPad || drag.Measuring)
                {
                    // Only a relative device reports a usable rate.
                    if (abs) mouse.Poll.SawAbsolute = true;
                    else mouse.Poll.Add(t);
                    pollDirty = true;
                }
            }
            // The drag ends on left-button release, and a full update is scheduled so the results
            // show the finished drag.
            if ((p.ButtonFlags & LeftButtonUp) != 0 && drag.Active)
            {
                drag.Stop();
                polling.Invalidate();
                dirty = true;
            }
        }

        /// <summary>
        /// A negative id means the key has no mapping and is ignored. When keys.Down reports no
        /// change, nothing is redrawn and no update is scheduled; releases always redraw.
        /// </summary>
        private void KeyEvent(int id, bool down, double t)
        {
            if (demo || id < 0) return;
            if (down)
            {
                if (!keys.Down(id, t)) return;
            }
            else keys.Up(id);
            keyboard.Invalidate();
            dirty = true;
        }

        /// <summary>
        /// Invoked by the buttons card for clicks inside its zone. The timestamp lets MouseState
        /// measure the gap since the previous press.
        /// </summary>
        private void OnMouseButton(MouseButton b, bool down)
        {
            if (demo) return;
            if (down) mouse.Down(b, Clock.Now);
            else mouse.Up(b);
            buttons.Invalidate();
            dirty = true;
        }

        /// <summary>
        /// Returning true marks a key as handled, so shortcuts and mnemonics never fire during a
        /// test.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Every key but Alt+F4 is kept for the test while the window is active.
            if (ActiveForm == this && keyData != (Keys.F4 | Keys.Alt)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Handles the same keys for dialog navigation, so Tab, the arrow keys and Enter do not
        /// move focus while the window is active.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (ActiveForm == this && keyData != (Keys.F4 | Keys.Alt)) return true;
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// polling.Tick runs on every tick. PollMeter.Update runs only when new samples arrived
        /// since the last tick, and it then marks the summary dirty so the polling stat follows.
        /// </summary>
        private void OnTick()
        {
            polling.Tick();

            if (pollDirty)
            {
                pollDirty = false;
                mouse.Poll.Update();
                polling.Invalidate();
                dirty = true;
            }
            if (dirty)
            {
                dirty = false;
                UpdateAll(false);
            }
        }

        /// <summary>
        /// One snapshot per UpdateAll, shared by the stat cards, keyboard items and next steps, so
        /// all of them judge from the same counts.
        /// </summary>
        private sealed class Summary
        {
            public int Tested, Total;
            public List<string> Untested = new List<string>();
            public List<KeyValuePair<string, KeyStat>> Chatter = new List<KeyValuePair<string, KeyStat>>();
            public List<int> Extras = new List<int>();
            public bool KeyboardFault, MouseFault;
            public int Doubles;
        }

        /// <summary>
        /// Chatter entries keep the order of keys.Chattering, and callers treat the first entry as
        /// the one to describe. KeyboardFault means any chatter, or at least 90% of keys tested
        /// with 1 to 10 left. With 104 keys, 96 tested (96 &gt;= 93.6, 8 left) is a fault, while 90
        /// tested is not yet. MouseFault means any double click or at least three wheel skips.
        /// </summary>
        private Summary Summarize()
        {
            Summary s = new Summary();
            foreach (KeyDef k in layout.Testable)
            {
                s.Total++;
                if (keys.IsTested(k.Id)) s.Tested++;
                else s.Untested.Add(KeyTable.NameOf(k.Id, labels));
            }
            foreach (KeyValuePair<int, KeyStat> kv in keys.Chattering)
                s.Chatter.Add(new KeyValuePair<string, KeyStat>(KeyTable.NameOf(kv.Key, labels), kv.Value));
            s.Extras = keyboard.Extras();

            int untested = s.Total - s.Tested;
            s.KeyboardFault = s.Chatter.Count > 0 || (s.Tested >= s.Total * 0.9 && untested > 0 && untested <= 10);
            s.Doubles = mouse.Buttons.Sum(b => b.Doubles);
            s.MouseFault = s.Doubles > 0 || mouse.WheelSkips >= 3;
            return s;
        }

        /// <summary>
        /// Does nothing until a layout exists. A reflow happens when forced, when extra keys appear
        /// or disappear, or when any results card gets new items, because those changes alter card
        /// heights.
        /// </summary>
        private void UpdateAll(bool force)
        {
            if (layout == null) return;
            Summary s = Summarize();

            UpdateStats(s);
            // The subtitle shows "Demo · " in demo mode and "This PC" while machine info is
            // unknown.
            SetSubtitle((demo ? "Demo · " : "") + (info != null ? info.DisplayName : "This PC") + " · " + layout.Title + " keyboard");

            // Cards that add or remove detail rows change their height.
            bool reflow = force;
            bool hasExtra = s.Extras.Count > 0;
            if (hasExtra != hadExtras) { hadExtras = hasExtra; reflow = true; }

            reflow |= SetIfChanged(kbResults, KeyboardItems(s), ref kbSig);
            reflow |= SetIfChanged(mouseResults, MouseItems(), ref mouseSig);
            reflow |= SetIfChanged(next, NextItems(s), ref nextSig);

            if (reflow) Relayout();
        }

        /// <summary>
        /// The signature joins each item's tone, title, value, detail, action text and chip texts.
        /// When nothing appended here differs, SetItems is skipped, which keeps the card from being
        /// rebuilt on every tick; only these fields count as a change.
        /// </summary>
        private static bool SetIfChanged(ItemsCard card, List<Item> items, ref string sig)
        {
            StringBuilder b = new StringBuilder();
            foreach (Item it in items)
            {
                b.Append(it.Tone).Append('|').Append(it.Title).Append('|').Append(it.Value).Append('|')
                 .Append(it.Detail).Append('|').Append(it.ActionText);
                foreach (KeyValuePair<string, Tone> c in it.Chips) b.Append('|').Append(c.Key);
                b.Append('\n');
            }
            string s = b.ToString();
            if (s == sig) return false;
            sig = s;
            card.SetItems(items);
            return true;
        }

        private void UpdateStats(Summary s)
        {
            int untested = s.Total - s.Tested;
            // The detail line names at most three untested keys and adds "…" when more remain. For
            // example, five keys left gives "5 left:" followed by three names and "…".
            keysStat.Set(s.Tested + " / " + s.Total, null,
                untested == 0 ? "Every key registered"
                : s.Tested == 0 ? "Press every key once"
                : untested + " left: " + string.Join(", ", s.Untested.Take(3).ToArray()) + (untested > 3 ? "…" : ""),
                untested == 0 ? Tone.Good : Tone.Neutral);
            // Guards against division by zero when the layout has no testable keys.
            keysStat.Fraction = s.Total > 0 ? (double)s.Tested / s.Total : 0;

            // A rollover note appears only after at least two keys were held together.
            string rollover = keys.MaxHeld > 1 ? "up to " + keys.MaxHeld + " keys at once" : null;
            if (s.Chatter.Count > 0)
                kbStat.Set("Chatter", null, s.Chatter[0].Key + " types twice" + (untested > 0 && s.Tested >= s.Total * 0.9 ? " · " + untested + " never pressed" : ""), Tone.Bad);
            else if (untested == 0 && s.Total > 0)
                kbStat.Set("No faults", null, "All keys work" + (rollover != null ? ", " + rollover : ""), Tone.Good);
            else if (s.Tested > 0)
                kbStat.Set("Testing…", null, "No chatter so far" + (rollover != null ? " · " + rollover : ""), Tone.Neutral);
            else kbStat.Set("Not tested", null, "Click this window and type", Tone.Neutral);

            // Mouse verdicts are checked in order: double clicks, then three or more wheel skips,
            // then "No faults". "No faults" needs left, right and middle all pressed, some
            // scrolling, and at least 10 left presses. FindIndex returns the first button with the
            // highest double count.
            ButtonStat left = mouse.Buttons[0];
            int main = mouse.Buttons.Take(3).Count(b => b.Presses > 0);
            if (s.Doubles > 0)
            {
                int worst = Array.FindIndex(mouse.Buttons, b => b.Doubles == mouse.Buttons.Max(x => x.Doubles));
                mouseStat.Set("Fault found", null, MouseState.Names[worst] + " button double-clicks on its own (" + mouse.Buttons[worst].Doubles + "×)", Tone.Bad);
            }
            else if (mouse.WheelSkips >= 3)
                mouseStat.Set("Wheel skips", null, "The wheel jumps back while scrolling", Tone.Warn);
            else if (main == 3 && (mouse.WheelUp + mouse.WheelDown) > 0 && left.Presses >= 10)
                mouseStat.Set("No faults", null, "Buttons and wheel work, no double clicks", Tone.Good);
            else if (mouse.TotalPresses > 0 || (mouse.WheelUp + mouse.WheelDown) > 0)
                mouseStat.Set("Testing…", null, "Click each button 10+ times and scroll", Tone.Neutral);
            else mouseStat.Set("Not tested", null, "Click and scroll in the mouse box", Tone.Neutral);

            // A 500 Hz class or higher gets the Good tone and the "Gaming" chip. When jitter is
            // NaN, the detail shows the mean interval instead of jitter.
            PollMeter p = mouse.Poll;
            if (p.HasResult)
            {
                int cls = p.ClassHz;
                pollStat.Set(Look.N(Math.Round(p.Hz), "0"), "Hz", cls + " Hz class · " + (double.IsNaN(p.JitterMs) ? Look.N(p.IntervalMs, "0.00") + " ms interval" : "jitter ± " + Look.N(p.JitterMs, "0.00") + " ms"),
                    cls >= 500 ? Tone.Good : Tone.Info);
                pollStat.ChipText = cls >= 500 ? "Gaming" : "Standard";
            }
            else
            {
                pollStat.Set("—", null, p.SawAbsolute ? "Can't be measured for this pointer" : "Move the mouse over the pad", Tone.Neutral);
                pollStat.ChipText = null;
            }
        }

        /// <summary>
        /// The never-pressed list names up to 14 keys; for example, 20 untested keys gives 14 names
        /// plus " and 6 more". The tone is Warn only when at least 90% of keys are tested, which is
        /// the same threshold Summarize uses.
        /// </summary>
        private List<Item> KeyboardItems(Summary s)
        {
            List<Item> items = new List<Item>();
            int untested = s.Total - s.Tested;

            if (s.Tested == 0)
                items.Add(new Item(Tone.Neutral, "Not tested yet", "Click this window, then press every key once. Keys turn green as they register."));
            else if (untested == 0)
                items.Add(new Item(Tone.Good, "All " + s.Total + " keys work", "Every key of the " + layout.Title + " layout registered.") { Value = s.Tested + " / " + s.Total });
            else
            {
                string list = string.Join(", ", s.Untested.Take(14).ToArray()) + (untested > 14 ? " and " + (untested - 14) + " more" : "");
                bool mostly = s.Tested >= s.Total * 0.9;
                items.Add(new Item(mostly ? Tone.Warn : Tone.Info, untested + (untested == 1 ? " key" : " keys") + " never pressed",
                    "Never pressed: " + list + ". If a key does not light up when you press it firmly, it is dead or blocked by dirt.") { Value = s.Tested + " / " + s.Total });
            }

            if (s.Chatter.Count > 0)
            {
                KeyValuePair<string, KeyStat> worst = s.Chatter[0];
                Item it = new Item(Tone.Bad, "Chattering key" + (s.Chatter.Count > 1 ? "s" : "") + ": " + string.Join(", ", s.Chatter.Select(x => x.Key).Take(6).ToArray()),
                    worst.Key + " registered " + worst.Value.Chatter + " double press" + (worst.Value.Chatter == 1 ? "" : "es") + ", the closest " + Look.N(worst.Value.MinGapMs, "0") + " ms apart — faster than any finger. The switch is worn or dirty: clean under the keycap, or replace the keyboard.");
                foreach (KeyValuePair<string, KeyStat> c in s.Chatter.Take(5))
                    it.Chip(c.Key + " ×" + c.Value.Chatter, Tone.Bad);
                items.Add(it);
            }
            else if (keys.TotalPresses >= 20)
                items.Add(new Item(Tone.Good, "No chattering keys", "No key registered two presses closer than 30 ms."));
            else
                items.Add(new Item(Tone.Neutral, "Chatter check", "Type normally for a minute. A key that types twice on its own shows up here."));

            // Tiers: 10 or more keys reads as N-key, 6 to 9 as 6-key or better, and 2 to 5 as
            // limited. Below 2, the item only asks the user to try holding keys.
            int rollover = keys.MaxHeld;
            if (rollover >= 2)
            {
                string note = rollover >= 10 ? "N-key rollover: every combination registers."
                    : rollover >= 6 ? "6-key rollover or better — fine for typing and gaming."
                    : "Some combinations are blocked (typical for laptop and office keyboards). Try the keys your games use together, e.g. W + A + Shift + Space.";
                items.Add(new Item(rollover >= 6 ? Tone.Good : Tone.Info, "Up to " + rollover + " keys at once", note) { Value = rollover + " KRO" });
            }
            else items.Add(new Item(Tone.Neutral, "Rollover and ghosting", "Hold as many keys as you can at once (for example A S D F J K L ;). The highest count is kept."));

            if (s.Extras.Count > 0)
            {
                string names = string.Join(", ", s.Extras.Select(id => KeyTable.ExtraName(id)).ToArray()) + ".";
                // The ISO hint appears only while the layout is ANSI, since an ISO layout already
                // shows that key.
                if (s.Extras.Contains(0x56) && !iso)
                    names += " Your keyboard has the extra ISO key next to Left Shift: switch the layout to ISO above.";
                items.Add(new Item(Tone.Info, "Other keys detected", names) { Glyph = Glyphs.Keyboard });
            }

            if (layout.Size == BoardSize.Laptop)
                items.Add(new Item(Tone.Info, "Fn key", "Fn is handled by the keyboard itself, so no tester can see it. Check it with Fn shortcuts (brightness, volume, Fn Lock)."){ Glyph = Glyphs.Info });

            return items;
        }

        /// <summary>
        /// left lists every one of the five buttons with no presses, side buttons included.
        /// "Buttons work" needs only the first three buttons pressed.
        /// </summary>
        private List<Item> MouseItems()
        {
            List<Item> items = new List<Item>();
            ButtonStat[] b = mouse.Buttons;
            int main = b.Take(3).Count(x => x.Presses > 0);
            string counts = "L " + b[0].Presses + " · R " + b[1].Presses + " · M " + b[2].Presses;
            List<string> left = Enumerable.Range(0, 5).Where(i => b[i].Presses == 0).Select(i => MouseState.Names[i]).ToList();

            if (mouse.TotalPresses == 0)
                items.Add(new Item(Tone.Neutral, "Buttons not tested yet", "Click every button inside the mouse box: left, right, middle (wheel click), back and forward."));
            else if (main == 3)
                items.Add(new Item(Tone.Good, "Buttons work", left.Count == 0 ? "All five buttons registered, including back (" + b[3].Presses + ") and forward (" + b[4].Presses + ")." : "Not pressed yet: " + string.Join(", ", left.ToArray()) + " (skip side buttons your mouse doesn't have).") { Value = counts });
            else
                items.Add(new Item(Tone.Info, "Some buttons not pressed yet", "Not pressed yet: " + string.Join(", ", left.ToArray()) + ". A button that never lights up when clicked is dead.") { Value = counts });

            // The strict greater-than keeps the earliest button on a tie, which matches the
            // FindIndex choice in UpdateStats.
            int worst = -1;
            for (int i = 0; i < 5; i++)
                if (b[i].Doubles > 0 && (worst < 0 || b[i].Doubles > b[worst].Doubles)) worst = i;
            if (worst >= 0)
            {
                ButtonStat w = b[worst];
                items.Add(new Item(Tone.Bad, MouseState.Names[worst] + " button double-clicks on its own",
                    w.Doubles + " of " + w.Presses + " presses came less than 80 ms after the previous one (closest " + Look.N(w.MinGapMs, "0") + " ms) — the classic sign of a worn switch. It only gets worse; replace the mouse or its switch.") { Value = w.Doubles + "×" });
            }
            else if (b[0].Presses >= 10)
                items.Add(new Item(Tone.Good, "No unwanted double clicks", "Every press was a single click (none closer than 80 ms)."));
            else
                items.Add(new Item(Tone.Neutral, "Double-click test", "Click the left button 20–30 times at a normal pace. Presses less than 80 ms apart are flagged."));

            // One or two skips gives Warn, and three or more gives Bad, the same threshold that
            // makes MouseFault.
            if (mouse.WheelUp + mouse.WheelDown == 0)
                items.Add(new Item(Tone.Neutral, "Scroll wheel not tested", "Scroll up and down over the mouse box."));
            else if (mouse.WheelSkips > 0)
                items.Add(new Item(mouse.WheelSkips >= 3 ? Tone.Bad : Tone.Warn, "Wheel skips", "The wheel jumped back " + mouse.WheelSkips + (mouse.WheelSkips == 1 ? " time" : " times") + " while scrolling — a dirty or worn wheel encoder. A blast of compressed air sometimes helps.") { Value = mouse.WheelSkips + "×" });
            else
                items.Add(new Item(Tone.Good, "Scroll wheel works", "No skips: every notch went the way you scrolled.") { Value = mouse.WheelUp + " up · " + mouse.WheelDown + " down" });

            PollMeter p = mouse.Poll;
            if (p.HasResult)
            {
                int cls = p.ClassHz;
                // Reports count as uneven when jitter exceeds a quarter of the interval; for
                // example, a 1 ms interval with ±0.3 ms jitter. The stated period comes from the
                // class, not the measurement: a 500 Hz class gives 1000/500 = "2" ms.
                bool shaky = !double.IsNaN(p.JitterMs) && p.JitterMs > p.IntervalMs * 0.25;
                string note = "The mouse reports about every " + Look.N(1000.0 / cls, "0.###") + " ms. "
                    + (cls >= 1000 ? "Gaming grade." : cls >= 500 ? "Good for gaming." : "Typical for office and Bluetooth mice; fine for everyday work.");
                if (shaky) note += " Reports arrive unevenly: for a wireless mouse, move the receiver closer (a USB extension helps) and away from USB 3 ports.";
                items.Add(new Item(shaky ? Tone.Warn : Tone.Good, "Polling rate: " + cls + " Hz class", note) { Value = cls + " Hz" });
            }
            else items.Add(new Item(Tone.Neutral, "Polling rate not measured", p.SawAbsolute ? "This pointer reports absolute positions (remote desktop, virtual machine or pen)." : "Move the mouse in fast circles over the pad for 2–3 seconds."));

            if (info != null && info.IsLaptop)
                items.Add(new Item(Tone.Info, "Touchpad", "Precision touchpad gestures are handled by Windows. Tap and click inside the mouse box to test clicks; two-finger scrolling counts as the wheel."){ Glyph = Glyphs.Touchpad });

            return items;
        }

        /// <summary>
        /// "No faults found" appears only when there is no fault and the test is complete: at least
        /// 90% of keys tested, plus either 10 left clicks or a polling result. The troubleshooting
        /// guide item is always added last.
        /// </summary>
        private List<Item> NextItems(Summary s)
        {
            List<Item> items = new List<Item>();
            bool laptop = info != null && info.IsLaptop;
            string model = info != null && !string.IsNullOrEmpty(info.FriendlyModel) ? info.FriendlyModel : "your laptop";

            bool complete = s.Tested >= s.Total * 0.9 && (mouse.Buttons[0].Presses >= 10 || mouse.Poll.HasResult);

            if (!s.KeyboardFault && !s.MouseFault)
            {
                if (complete)
                    items.Add(new Item(Tone.Good, "No faults found", "Your keyboard and mouse passed. Nothing to replace."));
            }
            if (s.KeyboardFault)
            {
                // When the board is a laptop layout on a laptop machine, the replacement-keyboard
                // item becomes the Bad one and comes first, with the external keyboard offered
                // second. The type becomes a link parameter: Tkl gives compact, a rollover of 7 or
                // more gives mechanical, and anything else gives wireless.
                bool laptopSwap = laptop && layout.Size == BoardSize.Laptop;
                string type = layout.Size == BoardSize.Tkl ? "compact" : keys.MaxHeld >= 7 ? "mechanical" : "wireless";
                Item a = new Item(laptopSwap ? Tone.Info : Tone.Bad, laptopSwap ? "Or use an external keyboard" : "Get a new keyboard",
                    (laptopSwap ? "A USB or wireless keyboard works around a faulty built-in one right away. " : "Chattering and dead keys rarely recover on their own. ")
                    + (type == "mechanical" ? "Mechanical keyboards have replaceable switches and full N-key rollover."
                    : type == "compact" ? "Compact tenkeyless keyboards leave more room for the mouse."
                    : "A wireless keyboard keeps the desk tidy; pick one with a USB receiver for a steady connection."))
                    .WithAction("See keyboards", Glyphs.Keyboard, () => Links.Open(this, SiteLinks.Go("external-keyboard", SiteLinks.P("type", type))));
                if (laptop)
                {
                    Item b = new Item(laptopSwap ? Tone.Bad : Tone.Info, laptopSwap ? "Replace the " + model + " keyboard" : "Testing the built-in keyboard?",
                        "Laptop keyboards are a quick swap on many models. lanmelio.com lists the keyboards that fit " + model + ".")
                        .WithAction("Find a replacement keyboard", Glyphs.Cart, () => Links.Open(this, SiteLinks.Go("keyboard", SiteLinks.Machine(info))));
                    if (laptopSwap) { items.Add(b); items.Add(a); } else { items.Add(a); items.Add(b); }
                }
                else items.Add(a);
            }
            if (s.MouseFault)
            {
                // The mouse suggestion turns to gaming only when a measured class reaches 500 Hz.
                string type = mouse.Poll.HasResult && mouse.Poll.ClassHz >= 500 ? "gaming" : "wireless";
                items.Add(new Item(Tone.Bad, "Replace the mouse",
                    (s.Doubles > 0 ? "A double-clicking switch only gets worse. " : "A skipping wheel makes scrolling unreliable. ")
                    + (type == "gaming" ? "Your mouse polls at " + mouse.Poll.ClassHz + " Hz — a gaming mouse with optical switches keeps that and can't double-click."
                    : "A wireless mouse with a USB receiver is a cheap, reliable replacement."))
                    .WithAction("Find a new mouse", Glyphs.Mouse, () => Links.Open(this, SiteLinks.Go("mouse", SiteLinks.P("type", type)))));
            }
            if (laptop)
                items.Add(new Item(Tone.Info, "Touchpad not clicking or jumpy?", "Clean it, update the touchpad driver in Device Manager and test again. If clicks still fail, the touchpad of " + model + " can be replaced."){ Glyph = Glyphs.Touchpad }
                    .WithAction("Find a replacement touchpad", Glyphs.Cart, () => Links.Open(this, SiteLinks.Go("touchpad", SiteLinks.Machine(info)))));
            items.Add(new Item(Tone.Info, "Keyboard & mouse troubleshooting guide", "Cleaning sticky and chattering keys, fixing double-clicking switches, and Bluetooth / 2.4 GHz interference tips."){ Glyph = Glyphs.Help }
                .WithAction("Read the guide", Glyphs.Globe, () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "keyboard-mouse-test")))));

            return items;
        }

        // ---------------------------------------------------------------- demo

        private static MachineInfo DemoMachine()
        {
            // Fixed demo machine info. In demo mode it only feeds the subtitle, the model links
            // and the laptop checks.
            return new MachineInfo
            {
                Manufacturer = "LENOVO", Model = "20T6S0ED00", Family = "ThinkPad E14 Gen 2",
                ProductVersion = "ThinkPad E14 Gen 2", ProductCode = "20T6S0ED00",
                IsLaptop = true, HasBattery = true, OsName = "Microsoft Windows 11 Home", OsBuild = 22631
            };
        }

        /// <summary>
        /// Builds demo key data from a sample layout with default labels, matching the current size
        /// and ISO choice. Two keys are skipped; the second is chosen by whether the sample
        /// contains it, so both skipped keys come from the testable set. Each other key is pressed
        /// 1 + (id*7)%5 times, from 1 to 5; for example, id 16 gives 112 % 5 = 2, so 3 presses.
        /// Presses are 180 ms apart, far above the 30 ms gap named in the chatter text.
        /// </summary>
        private void LoadDemo()
        {
            keys = new KeyboardState();
            // Most keys pressed, two skipped, one chattering.
            double t = 1000;
            KeyLayout sample = KeyTable.Build(size, iso, null);
            int[] skip = { 0x41, sample.Contains(0x15C) ? 0x15C : 0x11D };
            foreach (KeyDef k in sample.Testable)
            {
                if (skip.Contains(k.Id)) continue;
                for (int n = 1 + k.Id * 7 % 5; n > 0; n--) { keys.Down(k.Id, t); keys.Up(k.Id); t += 180; }
            }
            // Two more ids are pressed once each.
            int[] chatter = { 0x130, 0x120 };
            foreach (int id in chatter) { keys.Down(id, t); keys.Up(id); t += 180; }
            // Chatter is written straight into one key's stat instead of being generated by
            // timing. TotalPresses is raised by hand because these fields bypass Down.
            KeyStat e = keys.Stat(0x12);
            e.Presses = 41; e.Chatter = 3; e.MinGapMs = 11.4;
            keys.TotalPresses += 38;
            // A burst of held keys for the rollover readout.
            int[] burst = { 0x2A, 0x11, 0x1E, 0x1F, 0x20, 0x39 };
            foreach (int id in burst) { keys.Down(id, t); t += 180; }
            keys.MaxHeld = 8;
            keys.LastKey = 0x12;

            mouse = new MouseState();
            // Left, right, middle, back and forward in MouseState.Buttons order. Three left
            // doubles 14 ms apart make MouseFault true, so the demo shows a mouse fault.
            int[] presses = { 48, 12, 6, 4, 3 };
            for (int i = 0; i < 5; i++) mouse.Buttons[i].Presses = presses[i];
            mouse.Buttons[0].Doubles = 3; mouse.Buttons[0].MinGapMs = 14;
            mouse.WheelUp = 64; mouse.WheelDown = 58;
            mouse.Poll.FillDemo();
            drag = new DragMeter { LastCounts = 6299 };
        }
    }
}
