/*
 * Runs a four-page wizard in one window: page 0 lists scanned controllers with checkboxes, page 1
 * picks quick or detailed mode, page 2 listens for one control at a time and lets the user name
 * it, and page 3 builds a profile to preview, save or upload. Every page change goes through Go,
 * which removes page-specific state (the review buttons, the listener) before rebuilding the host
 * panel for the new index. The devices list is shared by all pages: each device's Selected flag
 * and its controls' Status and Label fields carry the user's choices forward into ProfileBuilder.
 * Listener events are queued onto the UI thread with BeginInvoke before they touch any control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace HotasProfiler
{
    // The whole wizard. No per-page dialogs — one window, four pages.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Fonts and colours are static, so every rebuilt page reuses the same instances.
        /// </summary>
        static readonly Font Body = new Font("Segoe UI", 10.5f);
        static readonly Font Title = new Font("Segoe UI Semibold", 17);
        static readonly Font Big = new Font("Segoe UI Semibold", 13);
        static readonly Color Accent = Color.FromArgb(0, 102, 204);
        static readonly Color Muted = Color.FromArgb(90, 90, 90);

        /// <summary>
        /// host holds only the current page and is emptied by ShowPage on each change; footer lives
        /// as long as the form and carries the navigation buttons.
        /// </summary>
        readonly Panel host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 8) };
        readonly Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(20, 10, 20, 12) };
        /// <summary>
        /// btnAlt starts with empty text, and Go hides it again on every page change.
        /// </summary>
        readonly Button btnBack = Btn("Back"), btnNext = Btn("Next", true), btnAlt = Btn("");
        /// <summary>
        /// Labels registered by Wrap, whose MaximumSize UpdateWrap sets so long text wraps at the
        /// page width.
        /// </summary>
        readonly List<Label> wrapLabels = new List<Label>();

        /// <summary>
        /// Replaced as a whole by Rescan; each Selected flag is carried over by device Key.
        /// </summary>
        List<HidDevice> devices = new List<HidDevice>();
        /// <summary>
        /// Decides where Back goes from the review page and whether the review summary shows a
        /// named count; it is also passed to ProfileBuilder.
        /// </summary>
        string mode = "quick"; // "quick" or "detailed"
        /// <summary>
        /// clientId is regenerated each time the review page is built; localId is made once and is
        /// replaced by the server's contribution ID after a successful submit, and both file names
        /// use it.
        /// </summary>
        string clientId = "", localId = "";
        /// <summary>
        /// saved suppresses the close prompt; submitted keeps Submit disabled after a successful
        /// upload.
        /// </summary>
        bool saved, submitted;
        ControlListener listener;
        /// <summary>
        /// Current page index; Go builds the review page for any value above 2.
        /// </summary>
        int page;
        /// <summary>
        /// Debounce timer: each device-change message restarts the 900 ms interval, so a burst of
        /// messages ends in a single scan.
        /// </summary>
        readonly Timer rescanTimer = new Timer { Interval = 900 };

        public MainForm()
        {
            Text = "Flight Control HOTAS Profiler";
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Body;
            ClientSize = new Size(780, 600);
            MinimumSize = new Size(700, 560);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Controls.Add(host);
            Controls.Add(footer);
            footer.BackColor = Color.FromArgb(246, 246, 246);
            btnBack.Dock = DockStyle.Left;
            btnNext.Dock = DockStyle.Right;
            btnAlt.Dock = DockStyle.Right;
            // In quick mode the detailed page was never visited, so Back from review jumps to page
            // 1; otherwise it steps back one. Example: page 3 quick goes to 1, page 3 detailed
            // goes to 2.
            btnBack.Click += (_, _) => Go(page == 3 && mode == "quick" ? 1 : page - 1);
            btnNext.Click += NextClick;
            footer.Controls.Add(btnAlt);
            footer.Controls.Add(btnNext);
            footer.Controls.Add(btnBack);
            btnAlt.Margin = new Padding(0);
            btnAlt.Visible = false;
            Resize += (_, _) => UpdateWrap();
            // The tick stops the timer so it fires once per burst, and it scans only if the user
            // is still on the device page.
            rescanTimer.Tick += (_, _) => { rescanTimer.Stop(); if (page == 0) Rescan(); };
            FormClosing += OnClosing;
            // The constructor's Go(0) builds page 0 with an empty device list; once the window is
            // shown, the first scan runs and page 0 is rebuilt with its results.
            Shown += (_, _) => { Rescan(); Go(0); };
            Go(0);
        }

        /// <summary>
        /// Primary buttons get the larger font; all share a 130×40 minimum size and grow with their
        /// text.
        /// </summary>
        static Button Btn(string text, bool primary = false)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(130, 40),
                Padding = new Padding(10, 2, 10, 2),
                FlatStyle = FlatStyle.System,
                Font = primary ? Big : Body,
            };
        }

        /// <summary>
        /// Registers the label for width capping by UpdateWrap; bottom sets the gap to the next
        /// control in the column.
        /// </summary>
        Label Wrap(string text, Font f = null, Color? color = null, int bottom = 8)
        {
            var l = new Label { Text = text, AutoSize = true, Font = f ?? Body, ForeColor = color ?? Color.Black, Margin = new Padding(0, 0, 0, bottom) };
            wrapLabels.Add(l);
            return l;
        }

        void UpdateWrap()
        {
            // Width is the host's client width minus its horizontal padding and 6 px, never below
            // 300. Example: 780 wide with 28 px padding on each side gives 780 − 56 − 6 = 718.
            // Height 0 in MaximumSize leaves height unlimited, so auto-sized labels grow downward.
            int w = Math.Max(300, host.ClientSize.Width - host.Padding.Horizontal - 6);
            foreach (var l in wrapLabels) l.MaximumSize = new Size(w, 0);
            // cbConsent stays null until the review page has been built once.
            if (cbConsent != null) cbConsent.Width = w; // never wider than the page
        }

        /// <summary>
        /// A top-down column that never wraps sideways and scrolls when the page is taller than the
        /// window.
        /// </summary>
        FlowLayoutPanel NewColumn() =>
            new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        /// <summary>
        /// Layout is suspended while the old content is cleared and the new column added, then
        /// resumed once.
        /// </summary>
        void ShowPage(Control content)
        {
            host.SuspendLayout();
            host.Controls.Clear();
            wrapLabels.Clear();
            host.Controls.Add(content);
            host.ResumeLayout();
        }

        /// <summary>
        /// Negative indexes are clamped to 0. Review buttons sit in the footer, not in host, so
        /// ShowPage would not remove them; they are removed here first. The listener is stopped
        /// only when leaving page 2.
        /// </summary>
        void Go(int p)
        {
            if (p < 0) p = 0;
            CleanupReviewButtons();
            if (page == 2 && p != 2) StopListening();
            page = p;
            // Footer is reset to its defaults here; each page builder then hides or relabels what
            // it needs.
            btnBack.Visible = p > 0;
            btnAlt.Visible = false;
            btnNext.Visible = true;
            btnNext.Enabled = true;
            switch (p)
            {
                case 0: BuildDevices(); break;
                case 1: BuildChoice(); break;
                case 2: BuildDetailed(); break;
                default: BuildReview(); break;
            }
            // Run after building so the new page's labels and consent box get the current width.
            UpdateWrap();
        }

        /// <summary>
        /// Only pages 0 and 2 use Next; pages 1 and 3 hide it. Page 0 moves on only if at least one
        /// device is ticked.
        /// </summary>
        void NextClick(object s, EventArgs e)
        {
            switch (page)
            {
                case 0:
                    if (devices.Any(d => d.Selected)) Go(1);
                    break;
                case 2:
                    Go(3);
                    break;
            }
        }

        // ---------------------------------------------------------------
        // Page 0: devices
        // ---------------------------------------------------------------

        ListView list;
        Label emptyMsg;

        /// <summary>
        /// Builds the device page: heading, checked two-column list, empty-list message and a Scan
        /// again link, then fills the list from the current devices.
        /// </summary>
        void BuildDevices()
        {
            var col = NewColumn();
            col.Controls.Add(Wrap("Plug in your HOTAS", Title, null, 4));
            col.Controls.Add(Wrap("We'll find your controllers automatically. Untick anything you'd rather not share — keyboards and mice are never listed.", Body, Muted, 12));

            list = new ListView
            {
                View = View.Details, CheckBoxes = true, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None,
                Width = 700, Height = 250, BorderStyle = BorderStyle.FixedSingle, Font = Body,
                Margin = new Padding(0, 0, 0, 8),
            };
            // Headers are hidden; the columns hold the product name and the device summary.
            list.Columns.Add("", 330);
            list.Columns.Add("", 340);
            list.ItemChecked += (_, e) =>
            {
                // FillList sets Checked in code, which also raises ItemChecked; the filling flag
                // ignores those events so rebuilding the rows does not write back into the
                // devices.
                if (filling) return;
                if (e.Item?.Tag is HidDevice d) d.Selected = e.Item.Checked; // keyed by reference, not by row index
                // Next becomes enabled as soon as any device is ticked.
                UpdateNext();
            };

            emptyMsg = Wrap("No HOTAS devices found yet. Plug in your controller — this list updates by itself. If it doesn't appear, press Scan again.", Body, Color.FromArgb(160, 60, 0), 8);
            col.Controls.Add(list);
            col.Controls.Add(emptyMsg);

            var rescan = new LinkLabel { Text = "Scan again", AutoSize = true, Font = Body, Margin = new Padding(0, 4, 0, 0) };
            rescan.Click += (_, _) => Rescan();
            col.Controls.Add(rescan);

            ShowPage(col);
            btnNext.Text = "Next  ▸";
            FillList();
            // Splits the client width into two halves, the second 4 px narrower. Example: 700
            // gives 350 and 346.
            list.Resize += (_, _) => { if (list.Columns.Count == 2) { list.Columns[0].Width = list.ClientSize.Width * 50 / 100; list.Columns[1].Width = list.ClientSize.Width * 50 / 100 - 4; } };
            // Checks page because this handler stays attached to host after the page changes.
            host.Resize += (_, _) => { if (list != null && page == 0) list.Width = Math.Max(300, host.ClientSize.Width - host.Padding.Horizontal - 6); };
            // Same width formula as UpdateWrap, applied once now for the initial size.
            list.Width = Math.Max(300, host.ClientSize.Width - host.Padding.Horizontal - 6);
        }

        /// <summary>
        /// Remembers each device's Selected flag by Key before scanning. ToDictionary throws if two
        /// current devices share a Key. Devices not seen before keep the Selected value the scanner
        /// gave them.
        /// </summary>
        void Rescan()
        {
            var selectedByKey = devices.ToDictionary(d => d.Key, d => d.Selected);
            var fresh = HidScanner.Scan();
            foreach (var d in fresh)
                if (selectedByKey.TryGetValue(d.Key, out var was)) d.Selected = was;
            devices = fresh;
            // The list is refilled only while page 0 is showing.
            if (page == 0 && list != null) FillList();
        }

        /// <summary>
        /// Returns early if the list was never built or has been disposed.
        /// </summary>
        void FillList()
        {
            if (list == null || list.IsDisposed) return;
            filling = true;
            try
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var d in devices)
                {
                    var item = new ListViewItem(d.Product) { Tag = d }; // the row carries its device, not an index
                    item.SubItems.Add(d.Summary());
                    list.Items.Add(item);
                    // Checked is set after the item is added; the resulting ItemChecked event is
                    // ignored because filling is true.
                    item.Checked = d.Selected;
                }
                list.EndUpdate();
            }
            finally { filling = false; }
            // Shows either the list or the empty-list message, depending on whether any device was
            // found.
            if (emptyMsg != null) emptyMsg.Visible = devices.Count == 0;
            list.Visible = devices.Count > 0;
            UpdateNext();
        }

        bool filling = false;

        /// <summary>
        /// Keeps Next tied to having at least one selected device.
        /// </summary>
        void UpdateNext()
        {
            if (btnNext != null && !btnNext.IsDisposed)
                btnNext.Enabled = devices.Any(d => d.Selected);
        }

        /// <summary>
        /// Windows WM_DEVICECHANGE message number.
        /// </summary>
        const int WmDeviceChange = 0x0219;

        // Device arrival/removal triggers a debounced rescan while we're on this page.
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first, so normal message processing is unchanged.
            base.WndProc(ref m);
            if (m.Msg == WmDeviceChange)
            {
                // Stop followed by Start restarts the interval from zero.
                rescanTimer.Stop();
                rescanTimer.Start();
            }
        }

        // ---------------------------------------------------------------
        // Page 1: quick or detailed
        // ---------------------------------------------------------------

        void BuildChoice()
        {
            // Builds the mode choice page; the two large buttons navigate directly, so Next is
            // hidden.
            var col = NewColumn();
            col.Controls.Add(Wrap("How much would you like to share?", Title, null, 4));
            col.Controls.Add(Wrap($"{devices.Count(d => d.Selected)} controller(s) selected. Both options are equally welcome.", Body, Muted, 16));

            var quick = BigChoice("Quick share  —  about 10 seconds  (recommended)",
                "Just send what your controllers report: axes, buttons and hats. Nothing to press.");
            // Quick mode goes straight to review and skips the labelling page.
            quick.Click += (_, _) => { mode = "quick"; Go(3); };

            var detailed = BigChoice("Help label the controls  —  a few minutes, optional",
                "Press a button or move an axis and tell us what it is. Skip anything you don't know and stop whenever you like.");
            detailed.Click += (_, _) => { mode = "detailed"; Go(2); };

            col.Controls.Add(quick);
            col.Controls.Add(detailed);
            col.Controls.Add(Wrap("Nothing is uploaded until you review it and choose Submit. You can also just save a file.", Body, Muted, 0));

            ShowPage(col);
            btnNext.Visible = false;
            quick.Focus();
        }

        /// <summary>
        /// The newline puts the title and the explanation on separate lines of one button.
        /// </summary>
        Button BigChoice(string title, string sub)
        {
            return new Button
            {
                Text = title + "\n" + sub,
                TextAlign = ContentAlignment.MiddleLeft,
                Width = 700,
                Height = 92,
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(0, 0, 0, 14),
                FlatStyle = FlatStyle.System,
                Font = Body,
            };
        }

        // ---------------------------------------------------------------
        // Page 2: observe and label
        // ---------------------------------------------------------------

        Label dTitle, dStatus, dProgress, dHint;
        FlowLayoutPanel dChoices;
        TextBox dCustom;
        Panel dCustomRow;
        Button dSkip, dUndo;
        InputControl current;
        HidDevice currentDev;

        /// <summary>
        /// Each entry holds the control with its previous status and label; DoUndo uses only the
        /// control.
        /// </summary>
        readonly Stack<(InputControl, string, string)> undo = new Stack<(InputControl, string, string)>();

        /// <summary>
        /// Builds the labelling page, then starts listening; listening comes last because the
        /// listener's handlers write into these controls.
        /// </summary>
        void BuildDetailed()
        {
            var col = NewColumn();
            dTitle = Wrap("Activate any control", Title, null, 4);
            dHint = Wrap("Move one axis, press one button or push one hat at a time. Rest everything else.", Body, Muted, 10);
            dStatus = Wrap("Getting ready…", Big, Accent, 10);

            dChoices = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Width = 700, Margin = new Padding(0, 0, 0, 6) };

            dCustom = new TextBox { Width = 260, MaxLength = 40, Font = Body };
            var dSave = new Button { Text = "Use this name", AutoSize = true, FlatStyle = FlatStyle.System };
            dSave.Click += (_, _) =>
            {
                // The name is sanitized and cut to 40 characters; a name that is empty after this
                // is ignored.
                string name = Sanitize.Text(dCustom.Text, 40);
                if (name.Length > 0) Finish(name, "identified");
            };
            dCustomRow = new Panel { Height = 38, Width = 700, Visible = false };
            dCustomRow.Controls.Add(dSave);
            // Placed by hand just right of the 260-px text box, because a plain Panel does no
            // layout of its own.
            dSave.Left = 262 + 10; dSave.Top = 0;
            dCustomRow.Controls.Add(dCustom);
            dCustom.Top = 2;

            dSkip = new Button { Text = "Skip this one", AutoSize = true, FlatStyle = FlatStyle.System, Visible = false };
            dUndo = new Button { Text = "Undo last", AutoSize = true, FlatStyle = FlatStyle.System };
            // Skip records the status "skipped" with no label.
            dSkip.Click += (_, _) => Finish(null, "skipped");
            dUndo.Click += (_, _) => DoUndo();

            var rowBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 6, 0, 8) };
            rowBtns.Controls.Add(dSkip);
            rowBtns.Controls.Add(dUndo);

            dProgress = Wrap("", Body, Muted, 4);
            var note = Wrap("Please don't type personal information in a name.", Body, Muted, 0);

            col.Controls.AddRange(new Control[] { dTitle, dHint, dStatus, dChoices, dCustomRow, rowBtns, dProgress, note });
            ShowPage(col);
            btnNext.Text = "Finish  ▸";
            StartListening();
        }

        /// <summary>
        /// Disposes any earlier listener first, so only one listens at a time.
        /// </summary>
        void StartListening()
        {
            StopListening();
            listener = new ControlListener();
            // BeginInvoke queues each handler onto the form's UI thread before it touches
            // controls.
            listener.Detected += (d, c) => BeginInvoke((MethodInvoker)(() => OnDetected(d, c)));
            listener.Ambiguous += () => BeginInvoke((MethodInvoker)(() =>
            {
                dStatus.Text = "More than one input changed. Let go of everything and try again with a single control.";
                // Calls Resume so detection continues after the ambiguous report.
                listener?.Resume();
            }));
            // Refreshes the text only if the tracked control is, by reference, the one currently
            // being named.
            listener.Tracked += c => BeginInvoke((MethodInvoker)(() => { if (ReferenceEquals(c, current)) RefreshObsText(); }));
            listener.Start(devices.Where(d => d.Selected));
            // If no selected device could be opened, Resume is never called; the user can still
            // press Finish to reach review.
            if (listener.ReadableCount == 0)
            {
                dStatus.Text = "We couldn't listen to your controllers (another program may be using them). You can still share the quick profile.";
                return;
            }
            listener.Resume();
            dStatus.Text = "Listening… activate any control.";
            UpdateProgress();
        }

        /// <summary>
        /// Clearing current makes any later Finish call return without changing a control.
        /// </summary>
        void StopListening()
        {
            listener?.Dispose();
            listener = null;
            current = null;
        }

        /// <summary>
        /// Offers name choices that depend on the control kind; any kind other than axis or hat
        /// gets the button names.
        /// </summary>
        void OnDetected(HidDevice d, InputControl c)
        {
            current = c;
            currentDev = d;
            dStatus.Text = $"{c.Friendly} on “{d.Product}”. What is it?";
            string[] names;
            switch (c.Kind)
            {
                case ControlKind.Axis:
                    names = new[] { "Pitch (stick forward/back)", "Roll (stick left/right)", "Twist / rudder", "Throttle", "Left throttle", "Right throttle", "Slider / rotary", "Left toe brake", "Right toe brake" }; break;
                case ControlKind.Hat:
                    names = new[] { "Main hat", "Thumb hat", "POV hat" }; break;
                default:
                    names = new[] { "Trigger (first stage)", "Trigger (second stage)", "Thumb button", "Pinky button", "Paddle", "Toggle / switch", "Hat press" }; break;
            }
            dChoices.Controls.Clear();
            dCustomRow.Visible = false;
            dSkip.Visible = true;
            foreach (var nm in names)
                dChoices.Controls.Add(ChoiceBtn(nm, () => Finish(nm, "identified")));
            // Other… only reveals the custom-name row; the name is saved by its own button.
            dChoices.Controls.Add(ChoiceBtn("Other…", () => { dCustomRow.Visible = true; dCustom.Clear(); dCustom.Focus(); }));
            dChoices.Controls.Add(ChoiceBtn("I don't know", () => Finish(null, "observed")));
            if (c.Kind == ControlKind.Hat) dHint.Text = "Push the hat in every direction, then pick its name.";
            else if (c.Kind == ControlKind.Axis) dHint.Text = "Move it through its full range, then pick its name.";
            RefreshObsText();
        }

        /// <summary>
        /// Only hats change the hint, listing the directions seen so far.
        /// </summary>
        void RefreshObsText()
        {
            var c = current;
            if (c == null) return;
            if (c.Kind == ControlKind.Hat)
                dHint.Text = "Directions seen: " + (c.Dirs.Count == 0 ? "none yet" : string.Join(", ", c.Dirs)) +
                             ". Push it in every direction, then pick its name.";
        }

        static Button ChoiceBtn(string text, Action a)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(120, 36), FlatStyle = FlatStyle.System, Margin = new Padding(0, 0, 8, 8) };
            b.Click += (_, _) => a();
            return b;
        }

        /// <summary>
        /// Ignores calls when no control is pending, for example a second click after it was
        /// already saved. The old status and label are pushed for undo, the control is marked
        /// handled, and the listener resumes only after the page is reset.
        /// </summary>
        void Finish(string label, string status)
        {
            if (current == null) return;
            undo.Push((current, current.Status, current.Label));
            current.Status = status;
            current.Label = label;
            current.Handled = true;
            current = null;
            dChoices.Controls.Clear();
            dCustomRow.Visible = false;
            dSkip.Visible = false;
            dHint.Text = "Move one axis, press one button or push one hat at a time. Rest everything else.";
            dStatus.Text = "Saved. Activate the next control, or press Finish when you're done.";
            UpdateProgress();
            listener?.Resume();
        }

        /// <summary>
        /// Resets the popped control to "declared" and clears its observed range, directions and
        /// neutral flag, whatever its earlier values were; the control currently being named is
        /// left as it is.
        /// </summary>
        void DoUndo()
        {
            if (undo.Count == 0) return;
            var (c, _, _) = undo.Pop();
            c.Handled = false;
            c.Status = "declared";
            c.Label = null;
            c.Dirs.Clear();
            c.ObsMin = c.ObsMax = null;
            c.NeutralSeen = false;
            dStatus.Text = $"Undone: {c.Friendly}. You can activate it again.";
            UpdateProgress();
        }

        /// <summary>
        /// Counts over selected devices only, and skipped controls count in neither total. Example:
        /// 10 and 20 controls with 3 identified and 2 observed give "3 named · 5 of 30".
        /// </summary>
        void UpdateProgress()
        {
            int named = 0, seen = 0;
            foreach (var d in devices.Where(d => d.Selected))
                foreach (var c in d.Controls)
                {
                    if (c.Status == "identified") named++;
                    if (c.Status == "observed" || c.Status == "identified") seen++;
                }
            int total = devices.Where(d => d.Selected).Sum(d => d.Controls.Count);
            dProgress.Text = $"{named} named · {seen} of {total} controls seen. You don't need to reach 100% — a partial profile is still useful.";
        }

        // ---------------------------------------------------------------
        // Page 3: review, consent, submit
        // ---------------------------------------------------------------

        Label rSummary;
        Label rStatus, rNoUpload;
        CheckBox cbConsent, cbBeta;
        TextBox tbEmail;
        Panel emailRow;
        Button btnSubmit, btnSave;

        /// <summary>
        /// clientId is new on every visit to this page; localId is "local-" plus the first 10 hex
        /// digits of a GUID, made once.
        /// </summary>
        void BuildReview()
        {
            clientId = Guid.NewGuid().ToString();
            if (localId == "") localId = "local-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var sel = devices.Where(d => d.Selected).ToList();

            var col = NewColumn();
            col.Controls.Add(Wrap("Review and share", Title, null, 4));

            // Totals come from the device-reported counts; the singular is used only when a count
            // is exactly 1.
            int axes = sel.Sum(d => d.Axes), buttons = sel.Sum(d => d.Buttons), hats = sel.Sum(d => d.Hats);
            int named = sel.SelectMany(d => d.Controls).Count(c => c.Status == "identified");
            rSummary = Wrap(
                $"{sel.Count} controller(s): {string.Join(", ", sel.Select(d => d.Product))}\n" +
                $"{axes} {(axes == 1 ? "axis" : "axes")} · {buttons} {(buttons == 1 ? "button" : "buttons")} · {hats} {(hats == 1 ? "hat" : "hats")}" +
                (mode == "detailed" ? $" · {named} named by you" : ""),
                Body, null, 6);
            col.Controls.Add(rSummary);
            col.Controls.Add(Wrap("Not included: your name, serial numbers, file paths, your computer's name, or any record of what you pressed.", Body, Muted, 6));

            var preview = new LinkLabel { Text = "Preview exactly what will be shared", AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
            preview.Click += (_, _) => ShowPreview();
            col.Controls.Add(preview);

            cbConsent = new CheckBox
            {
                AutoSize = false,
                Size = new Size(700, 76),
                Margin = new Padding(0, 0, 0, 8),
                Font = Body,
                Text = "I agree to upload this hardware profile, including any names I entered, for Flight Control development and compatibility testing, and for possible publication in a public hardware-profile library. I have reviewed what will be sent."
            };
            cbConsent.CheckedChanged += (_, _) => UpdateSubmit();

            cbBeta = new CheckBox { AutoSize = true, Text = "I'd like to apply for the physical HOTAS testing beta (optional)", Margin = new Padding(0, 4, 0, 4), Font = Body };
            tbEmail = new TextBox { Width = 320, MaxLength = 254 };
            tbEmail.TextChanged += (_, _) => UpdateSubmit();
            var emailLbl = new Label { Text = "Email address (only used to contact you about beta testing; stored separately from the profile):", AutoSize = true, MaximumSize = new Size(660, 0), ForeColor = Muted };
            emailRow = new Panel { Width = 700, Height = 72, Visible = false, Margin = new Padding(24, 0, 0, 4) };
            emailRow.Controls.Add(emailLbl);
            emailRow.Controls.Add(tbEmail);
            tbEmail.Top = 38;
            cbBeta.CheckedChanged += (_, _) => { emailRow.Visible = cbBeta.Checked; if (!cbBeta.Checked) tbEmail.Clear(); UpdateSubmit(); };

            rStatus = Wrap("", Big, Accent, 4);
            // The text is empty when uploading is on, so the label takes no visible space.
            rNoUpload = Wrap(Config.UploadEnabled ? "" : "Online sharing is not switched on in this version. Save the file below — you can still send your profile later.", Body, Color.FromArgb(160, 60, 0), 4);
            var privacy = Wrap("Privacy questions or suggestions: privacy@contributors.example", Body, Muted, 4);

            col.Controls.AddRange(new Control[] { cbConsent, cbBeta, emailRow, rStatus, rNoUpload, privacy });
            ShowPage(col);
            btnNext.Visible = false;

            // Submit and Save are created on each build and removed again by CleanupReviewButtons
            // on the next Go.
            btnSubmit = Btn("Submit profile", true);
            btnSave = Btn("Save file instead");
            btnSubmit.Dock = DockStyle.Right;
            btnSave.Dock = DockStyle.Right;
            footer.Controls.Add(btnSave);
            footer.Controls.Add(btnSubmit);
            btnSubmit.Click += async (_, _) => await DoSubmit();
            btnSave.Click += (_, _) => SaveFile(localId);
            footer.Controls.SetChildIndex(btnBack, 0);
            UpdateSubmit();
        }

        /// <summary>
        /// Removes and disposes the review-only footer buttons, then nulls them so later handlers
        /// can tell they are gone.
        /// </summary>
        void CleanupReviewButtons()
        {
            foreach (var b in new[] { btnSubmit, btnSave })
                if (b != null) { footer.Controls.Remove(b); b.Dispose(); }
            btnSubmit = btnSave = null;
        }

        bool ValidEmail()
        {
            return System.Text.RegularExpressions.Regex.IsMatch(tbEmail.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Submit needs uploading switched on, consent, and a valid email if beta is ticked, and it
        /// stays off after a successful submit. Status text is only managed when uploading is on; a
        /// success message is kept once submitted.
        /// </summary>
        void UpdateSubmit()
        {
            if (btnSubmit == null) return;
            bool ok = Config.UploadEnabled && cbConsent.Checked && (!cbBeta.Checked || ValidEmail());
            btnSubmit.Enabled = ok && !submitted;
            if (!Config.UploadEnabled) return;
            if (!cbConsent.Checked) { rStatus.Text = ""; return; }
            if (cbBeta.Checked && !ValidEmail()) { rStatus.Text = "Enter an email address to apply for physical HOTAS testing, or untick the beta option."; return; }
            if (!submitted) rStatus.Text = "";
        }

        /// <summary>
        /// Built again on every call, so the preview, the saved file and the upload all reflect the
        /// current labels.
        /// </summary>
        JObject CurrentProfile() => ProfileBuilder.Build(devices.Where(d => d.Selected), mode);

        void ShowPreview()
        {
            string txt = ProfileBuilder.ToJson(CurrentProfile());
            using (var f = new Form { Text = "What will be shared", Size = new Size(720, 600), StartPosition = FormStartPosition.CenterParent, Font = Body })
            {
                // Line feeds are turned into CR LF so the multiline TextBox shows the line breaks.
                var tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f), WordWrap = false, Text = txt.Replace("\n", "\r\n") };
                var hint = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8), Text = "This is the complete hardware profile. Your email (if you add one) is sent separately and is not part of it." };
                f.Controls.Add(tb);
                f.Controls.Add(hint);
                // Shown modally; the using block disposes the dialog when it closes.
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// saved is set only after a successful write; a write error is shown in a message box, not
        /// thrown.
        /// </summary>
        void SaveFile(string id)
        {
            using (var dlg = new SaveFileDialog { Filter = "JSON file (*.json)|*.json", FileName = $"hotas-hardware-profile-v1-{id}.json", Title = "Save your hardware profile", OverwritePrompt = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    System.IO.File.WriteAllText(dlg.FileName, ProfileBuilder.ToJson(CurrentProfile()));
                    saved = true;
                    rStatus.Text = "Saved. Thank you!";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Couldn't save the file: " + ex.Message, Text);
                }
            }
        }

        /// <summary>
        /// Writes into a folder under the user's documents folder, creating it if needed; any
        /// failure returns null instead of a path.
        /// </summary>
        string SaveLocalCopy(string id)
        {
            try
            {
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Flight Control HOTAS Profiler");
                System.IO.Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, $"hotas-hardware-profile-v1-{id}.json");
                System.IO.File.WriteAllText(path, ProfileBuilder.ToJson(CurrentProfile()));
                return path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Submit is disabled at once to prevent a second send, and a local copy is written under
        /// localId before sending so one exists even if the upload fails.
        /// </summary>
        async System.Threading.Tasks.Task DoSubmit()
        {
            btnSubmit.Enabled = false;
            rStatus.Text = "Sending…";
            string copyPath = SaveLocalCopy(localId);
            var r = await Submitter.SubmitAsync(CurrentProfile(), cbBeta.Checked,
                cbBeta.Checked ? tbEmail.Text.Trim() : null, clientId);
            if (r.Ok)
            {
                submitted = true;
                saved = true;
                localId = r.ContributionId;
                if (copyPath != null)
                {
                    // After success the copy is written again under the contribution ID, and the
                    // old file is deleted only when the paths differ.
                    string fixedPath = SaveLocalCopy(r.ContributionId);
                    if (fixedPath != null && fixedPath != copyPath)
                    {
                        try { System.IO.File.Delete(copyPath); } catch { }
                        copyPath = fixedPath;
                    }
                }
                rStatus.Text = $"Profile received. Contribution ID: {r.ContributionId}. Save this ID for reference." +
                               (copyPath != null ? $"\n\nA copy of exactly what was sent is saved here so you can inspect it:\n{copyPath}" : "");
                // btnSubmit may be null if the page changed during the await.
                if (btnSubmit != null) btnSubmit.Enabled = false;
            }
            else
            {
                rStatus.Text = "Upload didn't complete. Your profile is still here — Retry, or save the file." +
                               (copyPath != null ? $"\n\nA copy is saved here: {copyPath}" : "");
                if (btnSubmit == null) return;
                btnSubmit.Text = "Retry";
                btnSubmit.Enabled = true;
            }
        }

        /// <summary>
        /// Stops the listener, then asks for confirmation only on the review page when something is
        /// selected and nothing was saved or submitted.
        /// </summary>
        void OnClosing(object s, FormClosingEventArgs e)
        {
            StopListening();
            if (page == 3 && !saved && devices.Any(d => d.Selected))
            {
                if (MessageBox.Show(this, "You haven't saved or submitted your profile. Close anyway?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    e.Cancel = true;
            }
        }
    }
}
