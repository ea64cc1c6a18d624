/*
 * Runs the main window of the scanner. At startup it checks the installation, fills the port list
 * and loads Api32. It then polls battery and ignition every three seconds, runs a control-unit
 * scan and writes a text log and a result picture. Every call on Api32 is queued as a delegate on
 * one background STA thread, so jobs run one at a time and in the order they were queued. The
 * worker sends results back to the UI thread through BeginInvoke. Startup queues the Api32
 * creation before any status job, and closing the window ends the queue so the worker loop can
 * finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace E36Scan
{
    /// <summary>
    /// Owns every control and the single worker thread. Fields are used on the UI thread, except
    /// _api, which is assigned on the worker, and the two volatile flags.
    /// </summary>
    public sealed class MainForm : Form
    {
        public const string AppName = "SGScanner";

        static readonly string ToolVersion =
            typeof(MainForm).Assembly.GetName().Version.ToString(3);

        // Direktlink auf den erklärenden Beitrag.
        const string ArticleUrl = "https://sgscanner.example/";

        /// <summary>
        /// Only SetCue calls this. CharSet.Unicode passes the string argument as a wide string.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        // ---------- Steuerelemente ----------
        readonly ComboBox _port = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 330
        };
        readonly Button _portRefresh = new Button { Text = "Aktualisieren", AutoSize = true };
        readonly Button _portSave = new Button { Text = "In EDIABAS speichern", AutoSize = true };
        readonly Label _portInfo = new Label { AutoSize = true, ForeColor = Color.DimGray };

        readonly ComboBox _vehicle = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 330
        };
        readonly ComboBox _year = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 110
        };
        readonly TextBox _adapter = new TextBox { Width = 330 };
        readonly TextBox _adapterLink = new TextBox { Width = 330 };
        readonly TextBox _tester = new TextBox { Width = 330 };
        readonly TextBox _notes = new TextBox { Width = 330, Height = 54, Multiline = true, ScrollBars = ScrollBars.Vertical };
        readonly ListView _system = new ListView
        {
            View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill
        };
        readonly Lamp _batt = new Lamp();
        readonly Lamp _ign = new Lamp();
        readonly Label _lampText = new Label { AutoSize = true, ForeColor = Color.DimGray, Text = "noch nicht geprüft" };

        readonly Button _start = new Button
        {
            Text = "Scan starten", AutoSize = true,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Padding = new Padding(10, 3, 10, 3)
        };
        readonly Button _cancel = new Button { Text = "Abbrechen", AutoSize = true, Enabled = false };
        readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Fill, Height = 22 };
        readonly Label _step = new Label { AutoSize = true, Text = "Bereit." };
        readonly ListView _ecus = new ListView
        {
            View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, GridLines = true
        };
        readonly TextBox _log = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 8.5f), BackColor = Color.White
        };
        readonly LinkLabel _logPath = new LinkLabel { AutoSize = true, Text = "" };
        readonly Button _openFolder = new Button { Text = "Protokollordner öffnen", AutoSize = true };

        // ---------- Worker ----------
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        /// <summary>
        /// Started in the constructor and joined in OnClosing. It is the only thread that ever
        /// calls _api.
        /// </summary>
        readonly Thread _worker;
        /// <summary>
        /// Built and used only inside queued jobs. The UI thread only checks it for null, which
        /// means it is not loaded yet or its construction failed.
        /// </summary>
        Api32 _api;
        SystemInfo _si;
        /// <summary>
        /// A new source is made for each scan. The Cancel button and OnClosing signal it, and the
        /// scan job reads its token.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Set on the UI thread when a scan starts and cleared in FinishScan. QueueStatus uses it
        /// to skip polling, and OnClosing uses it to ask for confirmation.
        /// </summary>
        volatile bool _scanning;
        /// <summary>
        /// True from the moment a status job is queued until it finishes on the worker. This stops
        /// timer ticks from piling up jobs behind a slow read.
        /// </summary>
        volatile bool _statusPending;
        /// <summary>
        /// The open log of the running scan, or null outside a scan. While it is set, AppendLog
        /// also writes every status line into it.
        /// </summary>
        ScanLog _scanLog;
        string _lastLogPath;
        string _lastCardPath;
        /// <summary>
        /// The port selected when the scan started. BuildCard uses it, not whatever the combo box
        /// shows later.
        /// </summary>
        ComPortInfo _scanPort;
        /// <summary>
        /// A WinForms timer that ticks on the UI thread every 3000 ms to queue a status read. It is
        /// stopped while a scan runs and restarted afterwards.
        /// </summary>
        readonly System.Windows.Forms.Timer _statusTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        readonly Button _openCard = new Button { Text = "Ergebnisbild öffnen", AutoSize = true, Enabled = false };

        /// <summary>
        /// The last battery and ignition states written to the log, where null means unknown. A
        /// change from unknown to a value is logged as well.
        /// </summary>
        bool? _lastBatt;
        bool? _lastIgn;

        /// <summary>
        /// Builds the layout and starts the worker before anything can queue a job, then fills the
        /// combo boxes and wires the events. The slow system check waits for Shown.
        /// </summary>
        public MainForm()
        {
            Text = "SGScanner " + ToolVersion;
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1180, 860);
            MinimumSize = new Size(1000, 700);

            BuildLayout();

            // The apartment state can only be set before Start, so the order here matters.
            // IsBackground lets the process end even if Join in OnClosing times out.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "api32" };
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();

            // Index 0 is a placeholder. StartScan rejects SelectedIndex <= 0, and BuildCard writes
            // an empty year for it.
            _vehicle.Items.Add("– bitte wählen –");
            foreach (string v in Vehicles.All()) _vehicle.Items.Add(v);
            _vehicle.SelectedIndex = 0;

            _year.Items.Add("– bitte wählen –");
            foreach (string y in Vehicles.Years()) _year.Items.Add(y);
            _year.SelectedIndex = 0;

            _portRefresh.Click += delegate { LoadPorts(); };
            _portSave.Click += delegate { SavePort(true); };
            _port.SelectedIndexChanged += delegate { ShowPortInfo(); };
            _start.Click += delegate { StartScan(); };
            // Only signals the token. The scan job notices the cancellation and FinishScan
            // re-enables the inputs. Disabling the button prevents a second click.
            _cancel.Click += delegate
            {
                if (_cts != null) _cts.Cancel();
                _cancel.Enabled = false;
                Status("Breche ab …");
            };
            _openFolder.Click += delegate
            {
                // Creates the folder first, so Explorer opens it even before any scan has written
                // a log.
                Directory.CreateDirectory(ScanLog.Folder);
                Process.Start("explorer.exe", ScanLog.Folder);
            };
            _logPath.LinkClicked += delegate
            {
                // Prefers the log of the running scan, otherwise the last finished one. Before the
                // first scan, clicking does nothing.
                string p = _scanLog?.Path ?? _lastLogPath;
                if (p != null) Process.Start("notepad.exe", p);
            };
            _statusTimer.Tick += delegate { QueueStatus(); };
            FormClosing += OnClosing;
            // Startup waits for Shown so the window is visible while the system list and the log
            // fill. SystemCheck.Run still runs synchronously on the UI thread.
            Shown += delegate { Startup(); };
        }

        // ---------- Layout ----------

        void BuildLayout()
        {
            // Four rows: settings and system (auto size), actions (auto size), the split with the
            // results, which takes all remaining height, and the footer (auto size).
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                Padding = new Padding(8)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            // ---- Einstellungen + System ----
            var setup = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true
            };
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.Controls.Add(setup, 0, 0);

            var gSet = new GroupBox
            {
                Text = "1. Einstellungen", Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8)
            };
            var setGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true
            };
            setGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            setGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // Each AddRow call puts a label in column 0 and the control in column 1 of a new row.
            // The empty labels keep the save button and the port info under the combo box.
            var portRow = Flow(_port, _portRefresh);
            AddRow(setGrid, "COM-Port *", portRow);
            AddRow(setGrid, "", _portSave);
            _portSave.Margin = new Padding(0, 2, 6, 2);
            // A maximum width with height 0 makes the auto-sized label wrap at 440 pixels instead
            // of widening the settings column.
            _portInfo.MaximumSize = new Size(440, 0);
            _portInfo.Margin = new Padding(0, 2, 6, 6);
            AddRow(setGrid, "", _portInfo);

            AddRow(setGrid, "Fahrzeug *", _vehicle);
            AddRow(setGrid, "Baujahr *", _year);
            AddRow(setGrid, "Adapter *", _adapter);
            AddRow(setGrid, "Produktlink (Adapter)", _adapterLink);
            AddRow(setGrid, "Tester (optional)", _tester);
            AddRow(setGrid, "Notizen (optional)", _notes);
            gSet.Controls.Add(setGrid);
            setup.Controls.Add(gSet, 0, 0);

            SetCue(_adapter, "z. B. do-it-auto ADS/OBD, Schalter auf OBD, mit 20-Pin-Adapter");
            SetCue(_adapterLink, "https://… (optional)");
            SetCue(_tester, "Name oder Spitzname");
            SetCue(_notes, "Besonderheiten, Umbauten …");

            var gSys = new GroupBox { Text = "2. System", Dock = DockStyle.Fill, Padding = new Padding(8) };
            var sysGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2
            };
            sysGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            sysGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _system.Columns.Add("Prüfung", 130);
            _system.Columns.Add("Ergebnis", 420);
            sysGrid.Controls.Add(_system, 0, 0);

            // The lamps alternate with their captions. The explicit caption margins are kept,
            // because Flow replaces only default margins.
            var lamps = Flow(
                _batt, new Label { Text = "Batterie (Kl. 30)", AutoSize = true, Margin = new Padding(0, 4, 18, 0) },
                _ign, new Label { Text = "Zündung (Kl. 15)", AutoSize = true, Margin = new Padding(0, 4, 18, 0) },
                _lampText);
            sysGrid.Controls.Add(lamps, 0, 1);
            gSys.Controls.Add(sysGrid);
            setup.Controls.Add(gSys, 1, 0);

            // ---- Aktionen ----
            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true,
                Padding = new Padding(0, 6, 0, 6)
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actions.Controls.Add(_start, 0, 0);
            actions.Controls.Add(_cancel, 1, 0);
            var prog = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, AutoSize = true };
            prog.Controls.Add(_progress, 0, 0);
            prog.Controls.Add(_step, 0, 1);
            actions.Controls.Add(prog, 2, 0);
            _cancel.Margin = new Padding(6, 8, 12, 0);
            root.Controls.Add(actions, 0, 1);

            // ---- Ergebnis + Protokoll ----
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
                SplitterDistance = 220
            };
            var gEcu = new GroupBox { Text = "3. Gefundene Steuergeräte", Dock = DockStyle.Fill };
            _ecus.Columns.Add("Steuergerät", 230);
            _ecus.Columns.Add("Adresse", 65);
            _ecus.Columns.Add("SGBD", 90);
            _ecus.Columns.Add("BMW-Nr.", 80);
            _ecus.Columns.Add("Hersteller", 110);
            _ecus.Columns.Add("Datum", 80);
            _ecus.Columns.Add("Erkannt über", 120);
            gEcu.Controls.Add(_ecus);
            split.Panel1.Controls.Add(gEcu);
            var gLog = new GroupBox { Text = "Status", Dock = DockStyle.Fill };
            gLog.Controls.Add(_log);
            split.Panel2.Controls.Add(gLog);
            root.Controls.Add(split, 0, 2);
            // The list pane keeps its height when the window is resized, and the status log gets
            // the extra space.
            split.FixedPanel = FixedPanel.Panel1;
            // The row height and the borders are only known once the controls exist. A temporary
            // probe row is added and removed so the empty list can still be measured.
            Load += delegate
            {
                // Die Liste bekommt Platz für sechs Zeilen –
                // der Protokolltext bekommt den Rest.
                var probe = _ecus.Items.Add("Probe");
                Rectangle itemR = _ecus.GetItemRect(0);
                _ecus.Items.Remove(probe);
                int listChrome = _ecus.Height - _ecus.ClientSize.Height;   // Kopfzeile + Rahmen
                int groupChrome = gEcu.Height - gEcu.DisplayRectangle.Height; // Titel + Rand
                // Example: item top 25, row height 17, list chrome 4 gives 25 + 6 × 17 + 4 + 2 =
                // 133. With a group chrome of 22 the splitter is set to 155.
                int wanted = itemR.Top + 6 * itemR.Height + listChrome + 2;
                split.SplitterDistance = wanted + groupChrome;
            };

            // ---- Fußzeile ----
            _openCard.Click += delegate { if (_lastCardPath != null) Process.Start(_lastCardPath); };
            var footerLeft = Flow(_openFolder, _openCard,
                new Label { Text = "Protokoll:", AutoSize = true, Margin = new Padding(10, 7, 0, 0) }, _logPath);
            _logPath.Margin = new Padding(0, 7, 0, 0);
            var credit = new LinkLabel
            {
                Text = "by Max Muster - " + ArticleUrl,
                AutoSize = true, Anchor = AnchorStyles.Right,
                Font = new Font("Segoe UI", 8f), LinkColor = Color.Gray,
                ActiveLinkColor = Color.DimGray, LinkBehavior = LinkBehavior.HoverUnderline
            };
            credit.LinkClicked += delegate
            {
                // Any exception is swallowed, so a missing handler for the address cannot crash
                // the form.
                try { Process.Start(ArticleUrl); } catch { /* kein Browser – nicht schlimm */ }
            };
            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Controls.Add(footerLeft, 0, 0);
            footer.Controls.Add(credit, 1, 0);
            root.Controls.Add(footer, 0, 3);
        }

        /// <summary>
        /// Lays the controls out side by side without wrapping. A control that still has the
        /// default margin of 3 gets (0, 2, 6, 2), and a control with an explicit margin keeps it.
        /// </summary>
        static FlowLayoutPanel Flow(params Control[] cs)
        {
            var f = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            foreach (Control c in cs)
            {
                if (c.Margin == new Padding(3)) c.Margin = new Padding(0, 2, 6, 2);
                f.Controls.Add(c);
            }
            return f;
        }

        /// <summary>
        /// RowCount++ returns the old count. On a fresh panel the first call therefore fills row 0
        /// and the next one row 1.
        /// </summary>
        static void AddRow(TableLayoutPanel t, string label, Control c)
        {
            int r = t.RowCount++;
            t.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 10, 0) }, 0, r);
            t.Controls.Add(c, 1, r);
        }

        static void SetCue(TextBox t, string cue)
        {
            // SendMessage needs a window handle, so the message waits for HandleCreated. It is
            // sent again whenever the handle is recreated.
            t.HandleCreated += delegate { SendMessage(t.Handle, 0x1501, (IntPtr)1, cue); };
        }

        // ---------- Start ----------

        void Startup()
        {
            AppendLog("SGScanner " + ToolVersion);
            AppendLog("Prüfe die Installation …");

            _si = SystemCheck.Run();
            _system.Items.Clear();
            foreach (var c in _si.Items)
            {
                var lvi = new ListViewItem(c.Name);
                lvi.UseItemStyleForSubItems = false;
                // UseItemStyleForSubItems must be false, or the sub-item colour is ignored. Any
                // level other than Ok, Warn or Error is shown in grey.
                lvi.SubItems.Add(c.Value).ForeColor =
                    c.Level == Level.Ok ? Color.FromArgb(0, 120, 0) :
                    c.Level == Level.Warn ? Color.DarkOrange :
                    c.Level == Level.Error ? Color.Firebrick : Color.DimGray;
                lvi.ToolTipText = c.Value;
                _system.Items.Add(lvi);
                AppendLog("  " + c.Name + ": " + c.Value);
            }
            _system.ShowItemToolTips = true;

            LoadPorts();

            // Without both paths the Api32 job is never queued, so _api stays null and any status
            // job that still gets queued returns at once.
            if (_si.Api32Path == null || _si.EcuPath == null)
            {
                _start.Enabled = false;
                Status("EDIABAS fehlt oder ist unvollständig – Scan nicht möglich.");
                return;
            }

            string api32 = _si.Api32Path;
            // Queued before the first status job below, so the FIFO queue creates _api before
            // ReadSupply needs it. An empty version string is logged as "?".
            _queue.Add(delegate
            {
                try
                {
                    _api = new Api32(api32);
                    string v = _api.CheckVersion();
                    UI(delegate { AppendLog("  api32.dll geladen, meldet Version " + (v.Length > 0 ? v : "?")); });
                }
                catch (Exception ex)
                {
                    // If construction or CheckVersion throws, Start is disabled and the message is
                    // shown in both the log and the status line.
                    UI(delegate
                    {
                        AppendLog("  FEHLER: " + ex.Message);
                        _start.Enabled = false;
                        Status(ex.Message);
                    });
                }
            });

            // With no port configured, polling starts only after a successful SavePort.
            if (!string.IsNullOrEmpty(ConfiguredPort()))
            {
                QueueStatus();
                _statusTimer.Start();
            }
            else
            {
                AppendLog("Bitte COM-Port wählen und „In EDIABAS speichern“ klicken.");
            }
        }

        /// <summary>
        /// Reads the Interface setting and picks AdsComPort when it starts with "ADS" (any case),
        /// otherwise ObdComPort. Returns "" when no config was read.
        /// </summary>
        string ConfiguredPort()
        {
            if (_si == null || _si.Config == null) return "";
            string key = SystemCheck.Get(_si.Config, "Interface").StartsWith("ADS", StringComparison.OrdinalIgnoreCase)
                ? "AdsComPort" : "ObdComPort";
            return SystemCheck.Get(_si.Config, key);
        }

        // ---------- COM-Ports ----------

        void LoadPorts()
        {
            // Keeps the current selection across a refresh. On the first load, when nothing is
            // selected, it falls back to the configured port.
            string keep = (_port.SelectedItem as ComPortInfo)?.Port ?? ConfiguredPort();
            _port.Items.Clear();
            foreach (ComPortInfo p in SystemCheck.ComPorts()) _port.Items.Add(p);
            for (int i = 0; i < _port.Items.Count; i++)
            {
                // The loop does not stop at a match, so if a port name appears twice the last
                // matching entry is selected.
                if (((ComPortInfo)_port.Items[i]).Port.Equals(keep, StringComparison.OrdinalIgnoreCase))
                    _port.SelectedIndex = i;
            }
            // If nothing matched and there is exactly one port, that port is selected.
            if (_port.SelectedIndex < 0 && _port.Items.Count == 1) _port.SelectedIndex = 0;
            // With no ports, SelectedItem is null and ShowPortInfo returns early, so this message
            // stays visible.
            if (_port.Items.Count == 0) _portInfo.Text = "Kein COM-Port gefunden. Adapter eingesteckt?";
            ShowPortInfo();
        }

        /// <summary>
        /// Builds a line such as "Chip: X · Latenz 16 ms – empfohlen: 1 ms! · noch nicht
        /// gespeichert". The colour goes red for latency above 1 ms, otherwise orange if the port
        /// is unsaved, otherwise grey.
        /// </summary>
        void ShowPortInfo()
        {
            var p = _port.SelectedItem as ComPortInfo;
            if (p == null) return;
            var info = new List<string>();
            if (p.Chip.Length > 0) info.Add("Chip: " + p.Chip);
            // A null latency makes the lifted comparison false, so no warning is added.
            if (p.LatencyMs != null) info.Add("Latenz " + p.LatencyMs + " ms" + (p.LatencyMs > 1 ? " – empfohlen: 1 ms!" : ""));
            bool inConfig = p.Port.Equals(ConfiguredPort(), StringComparison.OrdinalIgnoreCase);
            info.Add(inConfig ? "in EDIABAS eingetragen" : "noch nicht gespeichert");
            _portInfo.Text = string.Join(" · ", info);
            _portInfo.ForeColor = p.LatencyMs > 1 ? Color.Firebrick : (!inConfig ? Color.DarkOrange : Color.DimGray);
        }

        /// <summary>
        /// Returns true only after the port was written and the config read back. The permission
        /// and failure warnings appear even when interactive is false.
        /// </summary>
        bool SavePort(bool interactive)
        {
            var p = _port.SelectedItem as ComPortInfo;
            if (p == null)
            {
                if (interactive) Warn("Bitte zuerst einen COM-Port wählen.");
                return false;
            }
            if (_si == null || _si.ConfigPath == null)
            {
                if (interactive) Warn("EdiabasLib.config wurde nicht gefunden. Ist die Ersatz-DLL installiert?");
                return false;
            }
            try
            {
                SystemCheck.WriteComPort(_si.ConfigPath, p.Port);
                // Reading the config again lets ConfiguredPort, ShowPortInfo and StartScan see the
                // new port at once.
                _si.Config = SystemCheck.ReadConfig(_si.ConfigPath);
                AppendLog("COM-Port " + p.Port + " in EdiabasLib.config gespeichert.");
                // Queued, so End runs on the worker after any job that is already waiting, never
                // in the middle of one.
                _queue.Add(delegate { if (_api != null) _api.End(); });
                ShowPortInfo();
                QueueStatus();
                _statusTimer.Start();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                Warn("Keine Schreibrechte auf " + _si.ConfigPath + ".\nBitte den SGScanner einmal als Administrator starten.");
            }
            catch (Exception ex)
            {
                Warn("Speichern fehlgeschlagen: " + ex.Message);
            }
            return false;
        }

        // ---------- Zündung/Batterie ----------

        void QueueStatus()
        {
            if (_scanning || _statusPending) return;
            if (_api == null && (_si == null || _si.Api32Path == null)) return;
            string port = ConfiguredPort();
            if (string.IsNullOrEmpty(port)) return;
            _statusPending = true;
            _queue.Add(delegate
            {
                try { ReadSupply(); }
                finally { _statusPending = false; }
            });
        }

        /// <summary>
        /// Runs only on the worker, from queued jobs or from the scan callback. Each job has an
        /// 8000 ms limit, and CancellationToken.None means cancelling a scan does not cut a read
        /// short.
        /// </summary>
        void ReadSupply()
        {
            if (_api == null) return;
            bool? batt = null, ign = null;
            string err = null;
            try
            {
                JobResult r = _api.Run("UTILITY", "STATUS_UBATT", "", 8000, CancellationToken.None);
                // The battery error is kept first. An ignition error is used only if the battery
                // read succeeded.
                if (r.ErrorCode == 0) batt = OnValue(r, "STAT_UBATT"); else err = r.ShortError;
                JobResult r2 = _api.Run("UTILITY", "STATUS_ZUENDUNG", "", 8000, CancellationToken.None);
                if (r2.ErrorCode == 0) ign = OnValue(r2, "STAT_ZUENDUNG"); else err = err ?? r2.ShortError;
            }
            catch (Exception ex) { err = ex.Message; }
            UI(delegate
            {
                _batt.On = batt;
                _ign.On = ign;
                // Shows "Status nicht lesbar" only when an error occurred and no battery value was
                // read, otherwise the time of the read.
                _lampText.Text = err != null && batt == null ? "Status nicht lesbar" : "zuletzt " + DateTime.Now.ToString("HH:mm:ss");
                // Logs only on a change, so the 3-second poll does not flood the log or a running
                // scan log.
                if (batt != _lastBatt || ign != _lastIgn)
                {
                    AppendLog("Batterie: " + OnOff(batt) + ", Zündung: " + OnOff(ign) +
                              (err != null ? " (" + err + ")" : ""));
                    _lastBatt = batt;
                    _lastIgn = ign;
                }
            });
        }

        // STAT_UBATT liefert eine Zahl in mV (z. B. "12150"), STAT_ZUENDUNG 0/1.
        static bool? OnValue(JobResult r, string name)
        {
            foreach (var set in r.Sets.Skip(1))   // erster Satz ist die Typinfo
            {
                string v;
                if (set.TryGetValue(name, out v))
                {
                    long n;
                    if (long.TryParse(v, out n)) return n == 1 || n > 6000;
                }
            }
            return null;
        }

        static string OnOff(bool? b)
        {
            return b == null ? "unbekannt" : (b.Value ? "an" : "aus");
        }

        // ---------- Scan ----------

        void StartScan()
        {
            if (_api == null) { Warn("Die api32.dll ist nicht geladen. Siehe Meldungen im Protokoll."); return; }

            var port = _port.SelectedItem as ComPortInfo;
            if (port == null) { Warn("Bitte einen COM-Port wählen."); return; }
            if (_vehicle.SelectedIndex <= 0) { Warn("Bitte das Fahrzeug auswählen."); return; }
            if (_year.SelectedIndex <= 0) { Warn("Bitte das Baujahr auswählen."); return; }
            if (_adapter.Text.Trim().Length == 0)
            { Warn("Bitte kurz den Adapter beschreiben (Hersteller, Schalterstellung)."); return; }

            // A selected port that differs from the config is saved first, and the scan is
            // abandoned if saving fails.
            if (!port.Port.Equals(ConfiguredPort(), StringComparison.OrdinalIgnoreCase))
                if (!SavePort(true)) return;

            // INPA belegt den COM-Port exklusiv.
            var others = Process.GetProcesses().Where(pr => pr.ProcessName.StartsWith("INPA", StringComparison.OrdinalIgnoreCase)).ToList();
            if (others.Count > 0)
            {
                Warn("INPA läuft noch und belegt den COM-Port. Bitte INPA zuerst schließen.");
                return;
            }

            if (port.LatencyMs != null && port.LatencyMs > 1)
            {
                if (MessageBox.Show(this, "Die Latenz des USB-Adapters (" + port.Port + ") steht auf " + port.LatencyMs + " ms. " +
                        "Empfohlen ist 1 ms, sonst wird z. B. die DME 1.7 oft nicht gefunden.\n\n" +
                        "So stellst du sie um: Geräte-Manager → Anschlüsse (COM & LPT) → USB Serial Port → " +
                        "Eigenschaften → Anschlusseinstellungen → Erweitert → Latency Timer (msec) auf 1. " +
                        "Danach den Adapter neu einstecken.\n\nTrotzdem mit dieser Einstellung scannen?",
                        "Latenz zu hoch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            // Only a definite "off" asks for confirmation. An unknown ignition state (null) starts
            // without a prompt.
            if (_ign.On == false)
            {
                if (MessageBox.Show(this, "Die Zündung scheint aus zu sein. Die meisten Steuergeräte antworten nur bei eingeschalteter Zündung.\n\nTrotzdem starten?",
                        "Zündung aus", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            // _scanning is set before the timer stops, so a tick already on its way is dropped by
            // QueueStatus.
            _scanning = true;
            _scanPort = port;
            _openCard.Enabled = false;
            _statusTimer.Stop();
            SetInputs(false);
            _ecus.Items.Clear();
            _progress.Value = 0;
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;

            // Any leftover log is disposed before a new one replaces it.
            if (_scanLog != null) _scanLog.Dispose();
            _scanLog = new ScanLog();
            _logPath.Text = SystemCheck.Anon(_scanLog.Path);
            // Must run here on the UI thread, because it reads the input controls before the job
            // is queued.
            WriteHeader(port);

            // Copied to a local so the job does not read _si from the worker.
            string ecuPath = _si.EcuPath;
            // A captured local that only the second callback changes.
            int stepsSinceStatus = 0;
            DateTime started = DateTime.Now;
            _queue.Add(delegate
            {
                List<FoundEcu> found = null;
                string error = null;
                bool cancelled = false;
                try
                {
                    // Reads battery and ignition directly, because this code already runs inside
                    // the queued job. A queued read would wait until the scan ended.
                    ReadSupply();   // Batterie/Zündung vor dem Scan
                    // The first callback sends each ScanEvent to the UI thread. The second calls
                    // ReadSupply on every sixth call, for example on calls 6, 12 and 18.
                    found = Scanner.Run(_api, ecuPath,
                        delegate(ScanEvent ev) { UI(delegate { OnScanEvent(ev); }); },
                        delegate
                        {
                            // Spannung alle 6 Schritte nachlesen.
                            if (++stepsSinceStatus >= 6) { stepsSinceStatus = 0; ReadSupply(); }
                        },
                        ct);
                }
                catch (OperationCanceledException) { cancelled = true; }
                catch (Exception ex) { error = ex.Message; }
                // FinishScan is posted whatever the outcome. found stays null unless Scanner.Run
                // returned normally.
                UI(delegate { FinishScan(found, error, cancelled, DateTime.Now - started); });
            });
        }

        /// <summary>
        /// Writes the log header from the current inputs, the system check, the selected config
        /// keys, the port and the lamp states, then starts the step section.
        /// </summary>
        void WriteHeader(ComPortInfo p)
        {
            var l = _scanLog;
            l.Line("SGScanner " + ToolVersion + " – Protokoll");
            l.Line(ArticleUrl);
            l.Line(new string('=', 70));
            l.Line(string.Format("Datum:          {0:yyyy-MM-dd HH:mm}", DateTime.Now));
            l.Line(string.Format("Fahrzeug:       {0}", _vehicle.SelectedItem));
            l.Line(string.Format("Baujahr:        {0}", _year.SelectedItem));
            l.Line("Adapter:        " + _adapter.Text.Trim());
            l.Line("Link Adapter:   " + _adapterLink.Text.Trim());
            l.Line("Tester:         " + _tester.Text.Trim());
            // Turns line breaks in the notes into " / " so the notes stay on one log line.
            l.Line("Notizen:        " + _notes.Text.Trim().Replace(Environment.NewLine, " / "));
            l.Line("");
            l.Line("System");
            foreach (var c in _si.Items) l.Line(string.Format("  {0,-18} {1}", c.Name, c.Value));
            l.Line(string.Format("  {0,-18} {1}", "api32 SHA-256", _si.Api32Sha256));
            // Only keys that exist in the config are written.
            foreach (string k in new[] { "Interface", "ObdComPort", "AdsComPort", "ObdAllowConcept1WithEcho", "ObdAllowConcept2WithEcho" })
                if (_si.Config.ContainsKey(k)) l.Line(string.Format("  {0,-18} {1}", k, _si.Config[k]));
            l.Line(string.Format("  {0,-18} {1} – {2} – Chip: {3}", "COM-Port", p.Port, p.Description, p.Chip) +
                   (p.LatencyMs != null ? string.Format(" – Latenz {0} ms", p.LatencyMs) : ""));
            if (p.LatencyMs != null && p.LatencyMs > 1)
                l.Line(string.Format("  {0,-18} Scan mit Latenz {1} ms statt 1 ms – zeitkritische SG (DME 1.7) fehlen evtl. deshalb", "HINWEIS", p.LatencyMs));
            l.Line(string.Format("  {0,-18} {1} / {2} (vor dem Scan)", "Batterie/Zündung", OnOff(_batt.On), OnOff(_ign.On)));
            l.Line("");
            l.Line("Ablauf");
            AppendLog("Scan gestartet. Das dauert einige Minuten – Zündung anlassen, nichts abstecken.");
        }

        /// <summary>
        /// Runs on the UI thread. It moves the progress bar, updates the status line unless the
        /// event is log-only, logs the text and adds a green row for each control unit found.
        /// </summary>
        void OnScanEvent(ScanEvent ev)
        {
            if (ev.Total > 0)
            {
                _progress.Maximum = ev.Total;
                // Maximum is set before Value, and Min clamps the value. Done 13 with Total 12
                // gives 12.
                _progress.Value = Math.Min(ev.Done, ev.Total);
            }
            if (!ev.LogOnly)
                Status(string.Format("[{0}/{1}] {2}", ev.Done, ev.Total, ev.Text));
            AppendLog(ev.Text);
            if (ev.Found != null)
            {
                FoundEcu f = ev.Found;
                var lvi = new ListViewItem(f.Name);
                lvi.SubItems.Add(f.Address);
                lvi.SubItems.Add(f.Sgbd);
                lvi.SubItems.Add(f.PartNo);
                lvi.SubItems.Add(f.Supplier);
                lvi.SubItems.Add(f.Date);
                lvi.SubItems.Add(f.Method);
                lvi.BackColor = Color.FromArgb(232, 248, 232);
                _ecus.Items.Add(lvi);
            }
        }

        /// <summary>
        /// Completes the log with the result, the table of control units and their idents, then
        /// saves the card on success, closes the log and restarts polling.
        /// </summary>
        void FinishScan(List<FoundEcu> found, string error, bool cancelled, TimeSpan duration)
        {
            _scanning = false;
            SetInputs(true);

            var l = _scanLog;
            l.Line("");
            // An error takes precedence over a cancellation.
            if (error != null)
            {
                Status("Abgebrochen: " + error);
                AppendLog("FEHLER: " + error);
                l.Line("ERGEBNIS: Fehler – " + error);
            }
            else if (cancelled)
            {
                Status("Vom Benutzer abgebrochen.");
                AppendLog("Vom Benutzer abgebrochen.");
                l.Line("ERGEBNIS: vom Benutzer abgebrochen");
            }
            else
            {
                // Uses Minutes and Seconds of the duration. A scan of 75 seconds shows as "1 min
                // 15 s".
                Status(string.Format("Fertig: {0} Steuergeräte gefunden ({1} min {2} s).", found.Count, duration.Minutes, duration.Seconds));
                l.Line(string.Format("ERGEBNIS: {0} Steuergeräte gefunden, Dauer {1} min {2} s", found.Count, duration.Minutes, duration.Seconds));
            }
            if (found != null)
            {
                l.Line("");
                l.Line(string.Format("{0,-34} {1,-8} {2,-10} {3,-9} {4,-12} {5,-11} {6}",
                    "Steuergerät", "Adresse", "SGBD", "BMW-Nr.", "Hersteller", "Datum", "Erkannt über"));
                foreach (FoundEcu f in found)
                    l.Line(string.Format("{0,-34} {1,-8} {2,-10} {3,-9} {4,-12} {5,-11} {6}",
                        f.Name, f.Address, f.Sgbd, f.PartNo, f.Supplier, f.Date, f.Method));
                l.Line("");
                l.Line("Kennungen");
                // Writes each ident as key=value pairs joined by "; ".
                foreach (FoundEcu f in found)
                    l.Line("  " + f.Sgbd + ": " + string.Join("; ", f.Ident.Select(kv => kv.Key + "=" + kv.Value)));
            }
            l.Line("");
            l.Line("Batterie/Zündung am Ende: " + OnOff(_batt.On) + " / " + OnOff(_ign.On));

            string cardPath = null;
            // The card is made only for a completed scan.
            if (error == null && !cancelled && found != null)
            {
                try
                {
                    // Saved next to the log with the same name, so a.txt gives a.png.
                    cardPath = Path.ChangeExtension(l.Path, ".png");
                    ResultCard.Save(BuildCard(found, duration), cardPath);
                    _lastCardPath = cardPath;
                    _openCard.Enabled = true;
                    AppendLog("Ergebnisbild gespeichert: " + Path.GetFileName(cardPath));
                }
                catch (Exception ex)
                {
                    cardPath = null;
                    AppendLog("Ergebnisbild konnte nicht erstellt werden: " + ex.Message);
                }
            }

            AppendLog("Protokoll gespeichert: " + Path.GetFileName(l.Path));
            _lastLogPath = l.Path;
            // Disposing ends the log, and setting the field to null stops AppendLog from writing
            // into it. _lastLogPath keeps the link working.
            l.Dispose();
            _scanLog = null;
            _statusTimer.Start();

            // Shown only after success. Any exception when opening the upload page is ignored.
            if (error == null && !cancelled)
            {
                var r = MessageBox.Show(this,
                    string.Format("Scan fertig: {0} Steuergeräte gefunden.\n\n", found.Count) +
                    (cardPath != null ? "Protokoll und Ergebnisbild liegen unter\n" : "Das Protokoll liegt unter\n") +
                    SystemCheck.Anon(Path.GetDirectoryName(l.Path)) +
                    "\n\nDanke fürs Testen! So kannst du dein Ergebnis teilen:\n" +
                    "• Protokoll (.txt) hochladen auf sgscanner.example\n" +
                    (cardPath != null ? "• Ergebnisbild (.png) gerne im Forum posten\n" : "") +
                    "\nUpload-Seite jetzt öffnen?",
                    AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                    try { Process.Start("https://sgscanner.example/#logfile-einsenden"); } catch { }
            }
        }

        /// <summary>
        /// Collects the values for the result card from the scan-time port, the inputs and the
        /// system check.
        /// </summary>
        CardData BuildCard(List<FoundEcu> found, TimeSpan duration)
        {
            ComPortInfo p = _scanPort;
            var detail = new List<string>();
            if (p != null)
            {
                if (p.Chip.Length > 0) detail.Add("Chip: " + p.Chip);
                if (p.LatencyMs != null) detail.Add("Latenz " + p.LatencyMs + " ms");
            }
            string iface = SystemCheck.Get(_si.Config, "Interface");
            // If the hash is in KnownBuilds with an entry starting with "Version", the second
            // space-separated word is appended, so "Version A B" adds " A". Control units are
            // sorted by their position in Catalog.Groups, with unknown groups as 99 placed last,
            // then by address as text.
            return new CardData
            {
                Vehicle = _vehicle.SelectedItem as string ?? "",
                Year = _year.SelectedIndex > 0 ? _year.SelectedItem as string : "",
                Adapter = _adapter.Text.Trim(),
                AdapterDetail = string.Join(" · ", detail),
                Ediabas = "Version " + (_si.EdiabasVersion.Length > 0 ? _si.EdiabasVersion : "unbekannt"),
                Api32 = _si.Api32IsOurs ? "api32.dll: inpa-win11" +
                        (SystemCheck.KnownBuilds.ContainsKey(_si.Api32Sha256) &&
                         SystemCheck.KnownBuilds[_si.Api32Sha256].StartsWith("Version")
                         ? " " + SystemCheck.KnownBuilds[_si.Api32Sha256].Split(' ')[1] : "")
                        : "api32.dll: andere Version",
                Interface = (iface.Length > 0 ? iface : "Interface ?") + (p != null ? " · " + p.Port : ""),
                Windows = SystemCheck.WindowsShort(),
                ToolVersion = ToolVersion,
                Date = DateTime.Now,
                Duration = duration,
                Ecus = found.OrderBy(e => Array.IndexOf(Catalog.Groups, e.Group) < 0 ? 99 : Array.IndexOf(Catalog.Groups, e.Group))
                            .ThenBy(e => e.Address).ToList()
            };
        }

        /// <summary>
        /// Enables or disables the inputs together. Cancel always gets the opposite state.
        /// </summary>
        void SetInputs(bool enabled)
        {
            foreach (Control c in new Control[] { _port, _portRefresh, _portSave, _vehicle, _year, _adapter, _adapterLink, _tester, _notes, _start })
                c.Enabled = enabled;
            _cancel.Enabled = !enabled;
        }

        // ---------- Worker/UI ----------

        void WorkerLoop()
        {
            // Runs the jobs one after another until CompleteAdding and an empty queue. An
            // exception is logged on the UI thread, and the loop carries on with the next job.
            foreach (Action a in _queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception ex) { UI(delegate { AppendLog("Interner Fehler: " + ex.Message); }); }
            }
        }

        /// <summary>
        /// Posts the action without waiting. It does nothing once the form is disposed or
        /// disposing, and ignores the InvalidOperationException thrown when no window handle
        /// exists.
        /// </summary>
        void UI(Action a)
        {
            if (IsDisposed || Disposing) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Must run on the UI thread. The window gets a timestamped line, and the scan log gets the
        /// plain text through Step.
        /// </summary>
        void AppendLog(string text)
        {
            string line = string.Format("{0:HH:mm:ss}  {1}", DateTime.Now, text);
            _log.AppendText(line + Environment.NewLine);
            if (_scanLog != null) _scanLog.Step(text);
        }

        void Status(string text)
        {
            _step.Text = text;
        }

        void Warn(string text)
        {
            MessageBox.Show(this, text, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Asks for confirmation only while a scan runs. Then it stops polling, cancels the scan
        /// and shuts the worker down.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (_scanning && MessageBox.Show(this, "Der Scan läuft noch. Wirklich beenden?",
                    AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _statusTimer.Stop();
            if (_cts != null) _cts.Cancel();
            // Queued after the scan job, so End runs once the scan has reacted to the
            // cancellation. CompleteAdding then lets WorkerLoop finish.
            _queue.Add(delegate { if (_api != null) _api.End(); });
            _queue.CompleteAdding();
            // Waits at most 5000 ms. Because the thread is a background thread, a longer job does
            // not keep the process alive.
            _worker.Join(5000);
            if (_scanLog != null) _scanLog.Dispose();
        }
    }
}
