/*
 * Windows Forms main window for a two-loop sensor reached over a serial port: a COM bar, four tabs
 * (monitoring, service settings, bootloader panel, manual) and a one-line status box. One
 * SerialLink is shared with the BootFlashPanel, and every request this form sends goes through
 * TransactAsync only after checking IsConnected and the panel's IsBusy/IsBootReady, so application
 * traffic is kept apart from bootloader work. A status request, sent by hand, by the one-second
 * timer or from the service tab, is parsed into a Dip2Status that ApplyStatusToUi spreads over the
 * labels, the chart and the service editors. Writing settings starts from the last parsed status
 * and overlays the editor values. UpdateComUi recomputes all button states and is called after
 * every change to the connection, the timer or the bootloader state.
 */
using System.IO;
using System.IO.Ports;
using Dip2Tool.Boot;
using Dip2Tool.Net;
using Dip2Tool.Protocol;

namespace Dip2Tool;

/// <summary>
/// Every control field is assigned in BuildUi and its helpers; the null! initializers rely on the
/// constructor calling BuildUi before any handler, RefreshPorts or UpdateComUi reads them.
/// </summary>
public sealed class MainForm : Form
{
    private ComboBox _cmbPort = null!;
    private ComboBox _cmbBaud = null!;
    private Button _btnOpen = null!;
    private Button _btnRefreshPorts = null!;
    private TextBox _txtStatus = null!;
    private NumericUpDown _numAddr = null!;
    private NumericUpDown _numAddrService = null!;
    /// <summary>
    /// Re-entrancy guard: while one address spinner copies its value into the other, the second
    /// spinner's ValueChanged handler sees this flag and returns, so the copy does not bounce back.
    /// </summary>
    private bool _addrSyncing;

    private Label _lblOcc1 = null!;
    private Label _lblOcc2 = null!;
    private TextBox _txtLive1 = null!;
    private TextBox _txtMid1 = null!;
    private TextBox _txtLive2 = null!;
    private TextBox _txtMid2 = null!;
    private Button _btnPoll = null!;
    private Button _btnAutoPoll = null!;
    private Button _btnCal1 = null!;
    private Button _btnCal2 = null!;
    private Button _btnCalBoth = null!;
    private SimpleChart _chart = null!;

    private ComboBox _cmbSens = null!;
    private ComboBox _cmbTune = null!;
    private ComboBox _cmbSens2 = null!;
    private ComboBox _cmbTune2 = null!;
    private NumericUpDown _numThr = null!;
    private NumericUpDown _numDelOn = null!;
    private NumericUpDown _numDelOff = null!;
    private NumericUpDown _numThr2 = null!;
    private NumericUpDown _numDelOn2 = null!;
    private NumericUpDown _numDelOff2 = null!;
    private ComboBox _cmbFlagWork = null!;
    private ComboBox _cmbFilt2 = null!;
    private ComboBox _cmbFilt3 = null!;
    private Label _lblDeviceAddr = null!;
    private Button _btnReadSettings = null!;
    private Button _btnWriteSettings = null!;
    private TextBox _txtServiceLog = null!;
    private BootFlashPanel _bootPanel = null!;
    private TabControl _tabs = null!;
    /// <summary>
    /// Last successfully parsed status. Null until the first poll or read succeeds;
    /// WriteSettingsAsync uses it as the base record so fields with no editor keep the values the
    /// device reported.
    /// </summary>
    private Dip2Status? _lastStatus;
    /// <summary>
    /// The same instance is handed to the boot panel through AttachLink and is disposed when the
    /// form closes.
    /// </summary>
    private readonly SerialLink _serial = new();
    /// <summary>
    /// WinForms timer, so Tick runs on the UI thread; it fires once a second while auto-poll is on.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoPollTimer = new() { Interval = 1000 };

    public MainForm()
    {
        Text = "ДИП-2 — мониторинг и бутлоадер";
        MinimumSize = new Size(960, 640);
        ClientSize = new Size(1020, 700);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        // Order matters: BuildUi creates the port and baud combos that RefreshPorts and the next
        // line write to.
        ApplyAppIcon();
        BuildUi();
        RefreshPorts();
        // Matched against the string items added in BuildComBar, so this preselects the 9600
        // entry.
        _cmbBaud.SelectedItem = "9600";

        _autoPollTimer.Tick += AutoPollTimer_Tick;

        // BeginInvoke marshals each log message onto the UI thread before the status box is
        // touched, whichever thread raises Log.
        _serial.Log += msg => BeginInvoke(() => AppendStatus(msg));

        // First attachment of the shared link; BtnOpen_Click attaches it again after each
        // successful Connect.
        _bootPanel.AttachLink(_serial);
        // When the boot panel changes state, UpdateComUi re-evaluates the buttons and stops
        // auto-poll if the bootloader became active.
        _bootPanel.BusyChanged += () => BeginInvoke(new Action(UpdateComUi));

        this.FormClosing += (_, _) =>
        {
            // The timer is stopped before the link is disposed so no later tick starts a
            // transaction on a disposed link.
            _autoPollTimer.Stop();
            _serial.Dispose();
        };

        // At start the port is closed, so every request button comes up disabled.
        UpdateComUi();
    }

    /// <summary>
    /// Prefers valletia.ico and falls back to favicon.ico, both under Icons next to the executable.
    /// Any failure leaves the default icon.
    /// </summary>
    private void ApplyAppIcon()
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Icons", "valletia.ico");
            if (!File.Exists(file))
                file = Path.Combine(AppContext.BaseDirectory, "Icons", "favicon.ico");
            if (File.Exists(file))
                Icon = new Icon(file);
        }
        catch
        {
        }
    }

    private void BuildUi()
    {
        // Three rows: the COM bar sized to its content, the tabs filling the remaining height, and
        // a fixed 28-pixel status line.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8),
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        layout.Controls.Add(BuildComBar(), 0, 0);

        _tabs = new TabControl { Dock = DockStyle.Fill };
        _tabs.TabPages.Add(BuildMainTab());
        _tabs.TabPages.Add(BuildServiceTab());
        var bootTab = new TabPage("Бутлоадер");
        // The panel must exist before the constructor calls AttachLink and before UpdateComUi
        // reads IsBusy and IsBootReady.
        _bootPanel = new BootFlashPanel();
        bootTab.Controls.Add(_bootPanel);
        _tabs.TabPages.Add(bootTab);
        var manualTab = new TabPage("Руководство");
        manualTab.Controls.Add(new ManualViewerPanel { Dock = DockStyle.Fill });
        _tabs.TabPages.Add(manualTab);
        // Switching tabs pushes the monitoring address to the boot panel again, so an address
        // change made while the panel was busy is picked up later.
        _tabs.SelectedIndexChanged += (_, _) => SyncAddressToBoot();

        layout.Controls.Add(_tabs, 0, 1);

        _txtStatus = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
        };
        layout.Controls.Add(_txtStatus, 0, 2);

        Controls.Add(layout);
    }

    private Control BuildComBar()
    {
        var bar = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            WrapContents = false,
            Padding = new Padding(0, 0, 0, 6),
        };
        bar.Controls.Add(new Label
        {
            Text = "COM:",
            AutoSize = true,
            Margin = new Padding(0, 6, 4, 0),
        });
        // DropDownList keeps the user to the port names listed by RefreshPorts.
        _cmbPort = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 100,
        };
        bar.Controls.Add(_cmbPort);
        _btnRefreshPorts = new Button
        {
            Text = "↻",
            Width = 32,
            Height = 25,
        };
        _btnRefreshPorts.Click += (_, _) => RefreshPorts();
        bar.Controls.Add(_btnRefreshPorts);
        bar.Controls.Add(new Label
        {
            Text = "Скорость:",
            AutoSize = true,
            Margin = new Padding(12, 6, 4, 0),
        });
        _cmbBaud = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 80,
        };
        // Only these four rates can be chosen; BtnOpen_Click parses the selected string back into
        // an int.
        _cmbBaud.Items.AddRange(new object[] { "2400", "9600", "19200", "57600" });
        bar.Controls.Add(_cmbBaud);
        _btnOpen = new Button
        {
            Text = "Открыть",
            Width = 100,
            Height = 25,
            Margin = new Padding(12, 0, 0, 0),
        };
        _btnOpen.Click += BtnOpen_Click;
        bar.Controls.Add(_btnOpen);
        bar.Controls.Add(new Label
        {
            Text = "ДИП-2 RS-485 · 9600 8N1 · addr 1…33",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(16, 6, 0, 0),
        });
        return bar;
    }

    private TabPage BuildMainTab()
    {
        var tab = new TabPage("Мониторинг");

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Panel1MinSize = 25,
            Panel2MinSize = 25,
        };
        // SplitterDistance can only be set once the container has a real height, so it is applied
        // when the handle is created; 240 is used only when the height exceeds 320, which leaves
        // room for both panels, and any exception from the setter is swallowed, keeping the
        // default split.
        split.HandleCreated += (_, _) =>
        {
            try
            {
                if (split.Height > 320)
                    split.SplitterDistance = 240;
            }
            catch
            {
            }
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 4,
            Padding = new Padding(8),
        };
        // Fixed widths for the caption and value columns; the last column takes the rest of the
        // width.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        grid.Controls.Add(new Label
        {
            Text = "Адрес датчика",
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 0),
        }, 0, 0);

        // Range 1 to 33 is the same as the service spinner's, so copying Value between the two
        // spinners never goes out of range.
        _numAddr = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 33,
            Value = 1,
            Width = 80,
        };
        _numAddr.ValueChanged += (_, _) => OnMonitorAddrChanged();
        grid.Controls.Add(_numAddr, 1, 0);

        var pollRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
        };
        _btnPoll = new Button { Text = "Запросить", Width = 110 };
        // PollOnceAsync catches exceptions from the transaction itself, so this async lambda does
        // not let those escape to the message loop.
        _btnPoll.Click += async (_, _) => await PollOnceAsync();
        _btnAutoPoll = new Button { Text = "Автозапрос выкл.", Width = 130 };
        _btnAutoPoll.Click += BtnAutoPoll_Click;
        pollRow.Controls.Add(_btnPoll);
        pollRow.Controls.Add(_btnAutoPoll);
        grid.Controls.Add(pollRow, 2, 0);
        grid.SetColumnSpan(pollRow, 2);

        grid.Controls.Add(new Label { Text = "Петля 1", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 10, 0, 0) }, 0, 1);
        _lblOcc1 = new Label { Text = "—", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            Margin = new Padding(0, 6, 0, 0) };
        grid.Controls.Add(_lblOcc1, 1, 1);
        grid.Controls.Add(new Label { Text = "Петля 2", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 10, 0, 0) }, 2, 1);
        _lblOcc2 = new Label { Text = "—", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            Margin = new Padding(0, 6, 0, 0) };
        grid.Controls.Add(_lblOcc2, 3, 1);

        grid.Controls.Add(new Label { Text = "Текущее / Ноль 1", AutoSize = true,
            Margin = new Padding(0, 8, 0, 0) }, 0, 2);
        var values1 = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _txtLive1 = new TextBox { ReadOnly = true, Width = 70, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        _txtMid1 = new TextBox { ReadOnly = true, Width = 70 };
        values1.Controls.Add(_txtLive1);
        values1.Controls.Add(_txtMid1);
        grid.Controls.Add(values1, 1, 2);

        grid.Controls.Add(new Label { Text = "Текущее / Ноль 2", AutoSize = true,
            Margin = new Padding(0, 8, 0, 0) }, 2, 2);
        var values2 = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _txtLive2 = new TextBox { ReadOnly = true, Width = 70, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        _txtMid2 = new TextBox { ReadOnly = true, Width = 70 };
        values2.Controls.Add(_txtLive2);
        values2.Controls.Add(_txtMid2);
        grid.Controls.Add(values2, 3, 2);

        var zeroRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 8, 0, 0),
        };
        zeroRow.Controls.Add(new Label
        {
            Text = "Ноль:",
            AutoSize = true,
            Margin = new Padding(0, 6, 8, 0),
        });
        _btnCal1 = new Button { Text = "Ноль петля 1", AutoSize = true };
        // The two flags pick the loops: (true, false) zeroes loop 1, (false, true) loop 2, (true,
        // true) both.
        _btnCal1.Click += async (_, _) => await CalibrateAsync(true, false);
        _btnCal2 = new Button { Text = "Ноль петля 2", AutoSize = true };
        _btnCal2.Click += async (_, _) => await CalibrateAsync(false, true);
        _btnCalBoth = new Button { Text = "Ноль обе", AutoSize = true };
        _btnCalBoth.Click += async (_, _) => await CalibrateAsync(true, true);
        zeroRow.Controls.Add(_btnCal1);
        zeroRow.Controls.Add(_btnCal2);
        zeroRow.Controls.Add(_btnCalBoth);
        grid.Controls.Add(zeroRow, 0, 3);
        grid.SetColumnSpan(zeroRow, 4);

        split.Panel1.Controls.Add(grid);

        // Receives one point per successful status, with the Live1 and Live2 readings.
        _chart = new SimpleChart { Dock = DockStyle.Fill };
        split.Panel2.Controls.Add(_chart);

        tab.Controls.Add(split);
        return tab;
    }

    private TabPage BuildServiceTab()
    {
        var tab = new TabPage("Сервис");

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(12),
        };
        // Five rows sized to content; the sixth, holding the log, takes all the remaining height.
        for (var i = 0; i < 5; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var addrRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 4),
        };
        addrRow.Controls.Add(new Label
        {
            Text = "Адрес датчика",
            AutoSize = true,
            Margin = new Padding(0, 6, 8, 0),
        });
        // Mirrors the monitoring spinner; each one's ValueChanged copies into the other through
        // _addrSyncing.
        _numAddrService = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 33,
            Value = 1,
            Width = 80,
        };
        _numAddrService.ValueChanged += (_, _) => OnServiceAddrChanged();
        addrRow.Controls.Add(_numAddrService);
        layout.Controls.Add(addrRow, 0, 0);

        // Placeholder text; ApplyStatusToUi replaces it with the addresses reported in each
        // status.
        _lblDeviceAddr = new Label
        {
            Text = "Адрес в EEPROM датчика: —  (смена — только джойстиком на плате)",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 0, 0, 8),
        };
        layout.Controls.Add(_lblDeviceAddr, 0, 1);

        var groups = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Margin = new Padding(0, 0, 0, 8),
        };
        // The out arguments assign the form fields directly, so both loops share one layout but
        // get separate editors.
        groups.Controls.Add(
            BuildLoopSettingsGroup("Петля 1", out _cmbSens, out _numThr,
                out _cmbTune, out _numDelOn, out _numDelOff), 0, 0);
        groups.Controls.Add(
            BuildLoopSettingsGroup("Петля 2", out _cmbSens2, out _numThr2,
                out _cmbTune2, out _numDelOn2, out _numDelOff2), 0, 1);

        var sysRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 6, 0, 0),
        };
        sysRow.Controls.Add(new Label
        {
            Text = "Синхронизация:",
            AutoSize = true,
            Margin = new Padding(0, 6, 4, 0),
        });
        // The byte attached to each item is what NamedValue reads back into the status record on
        // write.
        _cmbFlagWork = MakeNamedCombo(("автоном", 0), ("синхро", 1));
        sysRow.Controls.Add(_cmbFlagWork);
        sysRow.Controls.Add(new Label
        {
            Text = "Фильтр обучения:",
            AutoSize = true,
            Margin = new Padding(16, 6, 4, 0),
        });
        _cmbFilt2 = MakeNamedCombo(("выключено", 0), ("включено", 1));
        sysRow.Controls.Add(_cmbFilt2);
        sysRow.Controls.Add(new Label
        {
            Text = "Фильтр подстройки:",
            AutoSize = true,
            Margin = new Padding(16, 6, 4, 0),
        });
        _cmbFilt3 = MakeNamedCombo(("выключено", 0), ("включено", 1));
        sysRow.Controls.Add(_cmbFilt3);
        groups.Controls.Add(sysRow, 0, 2);

        layout.Controls.Add(groups, 0, 2);

        var btnRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 8),
        };
        _btnReadSettings = new Button { Text = "Прочитать", Width = 120 };
        _btnReadSettings.Click += async (_, _) => await ReadSettingsAsync();
        _btnWriteSettings = new Button { Text = "Записать", Width = 120 };
        _btnWriteSettings.Click += async (_, _) => await WriteSettingsAsync();
        btnRow.Controls.Add(_btnReadSettings);
        btnRow.Controls.Add(_btnWriteSettings);
        layout.Controls.Add(btnRow, 0, 3);

        layout.Controls.Add(new Label
        {
            Text = "Журнал",
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 8, 0, 4),
        }, 0, 4);

        _txtServiceLog = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9F),
        };
        layout.Controls.Add(_txtServiceLog, 0, 5);

        tab.Controls.Add(layout);
        return tab;
    }

    /// <summary>
    /// Each item is a NamedByte whose ToString gives the shown text. The first item is preselected,
    /// so NamedValue on these combos always has a selection; items must be non-empty or setting
    /// SelectedIndex to 0 throws.
    /// </summary>
    private static ComboBox MakeNamedCombo(params (string Text, byte Value)[] items)
    {
        var cmb = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120,
            Margin = new Padding(0, 2, 0, 0),
        };
        foreach (var (text, value) in items)
            cmb.Items.Add(new NamedByte(value, text));
        cmb.SelectedIndex = 0;
        return cmb;
    }

    /// <summary>
    /// Linear search by byte value. A value with no matching item falls back to the first item, for
    /// example 5 on the sensitivity combo (values 1 and 2) selects value 1.
    /// </summary>
    private static void SelectNamed(ComboBox cmb, byte value)
    {
        for (var i = 0; i < cmb.Items.Count; i++)
        {
            if (cmb.Items[i] is NamedByte nb && nb.Value == value)
            {
                cmb.SelectedIndex = i;
                return;
            }
        }
        if (cmb.Items.Count > 0)
            cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns 0 when nothing is selected or the item is not a NamedByte.
    /// </summary>
    private static byte NamedValue(ComboBox cmb)
    {
        return cmb.SelectedItem is NamedByte nb ? nb.Value : (byte)0;
    }

    /// <summary>
    /// Builds one loop's settings group as a six-column grid and hands back its editors through the
    /// out parameters.
    /// </summary>
    private static GroupBox BuildLoopSettingsGroup(
        string title,
        out ComboBox sens,
        out NumericUpDown thr,
        out ComboBox tune,
        out NumericUpDown delOn,
        out NumericUpDown delOff)
    {
        var grp = new GroupBox
        {
            Text = title,
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10, 8, 10, 8),
            Margin = new Padding(0, 0, 0, 8),
        };
        var grid = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 6,
            Dock = DockStyle.Top,
        };
        for (var i = 0; i < 6; i++)
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Adds a caption label at the given cell.
        void Cell(int col, int row, string caption)
        {
            grid.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Margin = new Padding(0, 6, 6, 4),
            }, col, row);
        }

        // Minimum and Maximum are set before Value in the initializer, so the default value is
        // checked against the final range; a default outside min..max would throw.
        void Num(int col, int row, out NumericUpDown num, decimal min, decimal max, decimal val, int width = 70)
        {
            num = new NumericUpDown { Minimum = min, Maximum = max, Value = val, Width = width };
            grid.Controls.Add(num, col, row);
        }

        Cell(0, 0, "Чувствительность");
        sens = MakeNamedCombo(("низкая", 1), ("высокая", 2));
        sens.Width = 110;
        grid.Controls.Add(sens, 1, 0);

        Cell(2, 0, "Порог (2…100)");
        // Threshold spinner covers 2 to 100 with a default of 20; FillSettingsEditors clamps
        // device values into this range.
        Num(3, 0, out thr, 2, 100, 20);

        Cell(4, 0, "Обнуление при подаче питания");
        tune = MakeNamedCombo(("выкл", 0), ("вкл", 1));
        tune.Width = 90;
        grid.Controls.Add(tune, 5, 0);

        Cell(0, 1, "Задержка вкл. реле, с");
        // Relay delays in whole seconds from 0 to 60, which also keeps the byte cast in
        // WriteSettingsAsync within range.
        Num(1, 1, out delOn, 0, 60, 0);
        Cell(2, 1, "Задержка выкл. реле, с");
        Num(3, 1, out delOff, 0, 60, 0);

        grp.Controls.Add(grid);
        return grp;
    }

    /// <summary>
    /// The address is not changed while the boot panel is busy, so a running operation keeps its
    /// address. The null check covers calls made before BuildUi has created the panel.
    /// </summary>
    private void SyncAddressToBoot()
    {
        if (_bootPanel != null && !_bootPanel.IsBusy)
            _bootPanel.SensorAddress = (byte)_numAddr.Value;
    }

    /// <summary>
    /// Example: the user sets 5 here; the flag goes up, the service spinner is set to 5, its
    /// handler sees the flag and returns, the boot panel gets 5, and finally the flag is cleared
    /// even if a setter threw.
    /// </summary>
    private void OnMonitorAddrChanged()
    {
        if (_addrSyncing) return;
        _addrSyncing = true;
        try
        {
            if (_numAddrService != null)
                _numAddrService.Value = _numAddr.Value;
            SyncAddressToBoot();
        }
        finally
        {
            _addrSyncing = false;
        }
    }

    /// <summary>
    /// After the copy _numAddr holds the same value, so SyncAddressToBoot, which reads _numAddr,
    /// sends the service spinner's address.
    /// </summary>
    private void OnServiceAddrChanged()
    {
        if (_addrSyncing) return;
        _addrSyncing = true;
        try
        {
            if (_numAddr != null)
                _numAddr.Value = _numAddrService.Value;
            SyncAddressToBoot();
        }
        finally
        {
            _addrSyncing = false;
        }
    }

    /// <summary>
    /// Rebuilds the port list and reselects the previous port by case-insensitive name, otherwise
    /// the first one. Ordinal sorting puts COM1, COM10 before COM3. With no ports nothing is
    /// selected, and BtnOpen_Click then warns.
    /// </summary>
    private void RefreshPorts()
    {
        var prev = _cmbPort.SelectedItem as string;
        var ports = SerialPort.GetPortNames().OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        _cmbPort.Items.Clear();
        _cmbPort.Items.AddRange(ports);
        if (ports.Length == 0)
            return;

        var idx = Array.FindIndex(ports,
            p => string.Equals(p, prev, StringComparison.OrdinalIgnoreCase));
        _cmbPort.SelectedIndex = idx >= 0 ? idx : 0;
    }

    /// <summary>
    /// Toggles the port: closes it when connected, otherwise opens the selected port at the
    /// selected rate.
    /// </summary>
    private void BtnOpen_Click(object? sender, EventArgs e)
    {
        if (_serial.IsConnected)
        {
            // Close order: stop auto-poll first so no tick runs mid-close, tell the boot panel,
            // disconnect, then refresh the buttons.
            StopAutoPoll();
            _bootPanel.NotifyPortClosed();
            _serial.Disconnect();
            UpdateComUi();
            AppendStatus("ПОРТ ЗАКРЫТ");
            return;
        }

        var portName = _cmbPort.SelectedItem as string;
        if (portName == null)
        {
            MessageBox.Show(this, "Выберите COM-порт", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // An empty or non-numeric baud selection falls back to 9600.
        if (!int.TryParse(_cmbBaud.SelectedItem?.ToString(), out var baud))
            baud = 9600;

        try
        {
            _serial.Connect(portName, baud, false, 30);
            // Re-attaching after every Connect hands the now-open link to the boot panel.
            _bootPanel.AttachLink(_serial);
            UpdateComUi();
            AppendStatus($"ПОРТ ОТКРЫТ: {portName} @ {baud}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не удалось открыть порт: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// bootActive covers both a running operation and a bootloader-ready device. Manual requests
    /// also require auto-poll to be off so they never compete with the timer, while the auto-poll
    /// button itself stays enabled so it can be switched off.
    /// </summary>
    private void UpdateComUi()
    {
        var conn = _serial.IsConnected;
        var bootActive = _bootPanel.IsBusy || _bootPanel.IsBootReady;
        var autoOn = _autoPollTimer.Enabled;

        _btnOpen.Text = conn ? "Закрыть" : "Открыть";
        _cmbPort.Enabled = !conn;
        _cmbBaud.Enabled = !conn;
        _btnRefreshPorts.Enabled = !conn;
        _btnAutoPoll.Enabled = conn && !bootActive;

        var canTalk = conn && !bootActive && !autoOn;
        _btnPoll.Enabled = canTalk;
        _btnCal1.Enabled = canTalk;
        _btnCal2.Enabled = canTalk;
        _btnCalBoth.Enabled = canTalk;
        _btnReadSettings.Enabled = canTalk;
        _btnWriteSettings.Enabled = canTalk;

        ApplyAutoPollStyle(autoOn);
        // StopAutoPoll calls back into UpdateComUi; the nested call sees the timer disabled, so
        // the recursion ends after one level.
        if (bootActive && autoOn)
            StopAutoPoll();
    }

    /// <summary>
    /// On: red flat button. Off: system colours and UseVisualStyleBackColor restore the normal
    /// themed look that the Flat style replaced.
    /// </summary>
    private void ApplyAutoPollStyle(bool on)
    {
        if (on)
        {
            _btnAutoPoll.Text = "Автозапрос вкл.";
            _btnAutoPoll.BackColor = Color.Firebrick;
            _btnAutoPoll.ForeColor = Color.White;
            _btnAutoPoll.FlatStyle = FlatStyle.Flat;
            return;
        }
        _btnAutoPoll.Text = "Автозапрос выкл.";
        _btnAutoPoll.BackColor = SystemColors.Control;
        _btnAutoPoll.ForeColor = SystemColors.ControlText;
        _btnAutoPoll.FlatStyle = FlatStyle.Standard;
        _btnAutoPoll.UseVisualStyleBackColor = true;
    }

    /// <summary>
    /// Toggles auto-polling; starting requires an open port and an idle bootloader, and each
    /// refusal is reported in a message box.
    /// </summary>
    private void BtnAutoPoll_Click(object? sender, EventArgs e)
    {
        if (_autoPollTimer.Enabled)
        {
            StopAutoPoll();
            return;
        }
        if (!_serial.IsConnected)
        {
            MessageBox.Show(this, "COM порт не открыт", Text);
            return;
        }
        if (_bootPanel.IsBusy || _bootPanel.IsBootReady)
        {
            MessageBox.Show(this, "Сначала завершите работу с бутлоадером", Text);
            return;
        }
        _autoPollTimer.Start();
        UpdateComUi();
    }

    private void StopAutoPoll()
    {
        _autoPollTimer.Stop();
        UpdateComUi();
    }

    /// <summary>
    /// Boot state is checked again on every tick because the bootloader can become active between
    /// ticks.
    /// </summary>
    private async void AutoPollTimer_Tick(object? sender, EventArgs e)
    {
        if (_bootPanel.IsBusy || _bootPanel.IsBootReady)
        {
            StopAutoPoll();
            return;
        }
        await PollOnceAsync();
    }

    /// <summary>
    /// Returns silently when requests are not allowed, unlike EnsureAppMode, because it is also
    /// called from the timer and after calibration or writing. A reply that fails to parse and an
    /// empty reply both log the same message.
    /// </summary>
    private async Task PollOnceAsync()
    {
        if (!_serial.IsConnected || _bootPanel.IsBusy || _bootPanel.IsBootReady)
            return;
        try
        {
            var tx = Dip2Protocol.BuildStatus((byte)_numAddr.Value);
            var rx = await _serial.TransactAsync(tx, 64, 1200, default, 30);
            if (Dip2Protocol.TryParseStatus(rx, out var st))
            {
                ApplyStatusToUi(st);
                AppendStatus($"OK addr={st.Address} L1={(st.Busy1 ? "занято" : "свободно")} L2={(st.Busy2 ? "занято" : "свободно")}");
                return;
            }
            AppendStatus("Нет ответа / CRC");
        }
        catch (Exception ex)
        {
            AppendStatus("Опрос: " + ex.Message);
        }
    }

    /// <summary>
    /// Besides the monitoring display this also rewrites the service editors, so any poll,
    /// including auto-poll, replaces unsaved edits on the service tab.
    /// </summary>
    private void ApplyStatusToUi(Dip2Status st)
    {
        _lastStatus = st;
        SetOcc(_lblOcc1, st.Busy1);
        SetOcc(_lblOcc2, st.Busy2);
        _txtLive1.Text = st.Live1.ToString();
        _txtMid1.Text = st.Middle1.ToString();
        _txtLive2.Text = st.Live2.ToString();
        _txtMid2.Text = st.Middle2.ToString();
        _chart.AddPoint(st.Live1, st.Live2);
        _lblDeviceAddr.Text = $"Адрес в EEPROM датчика: {st.Address} (Addr2={st.Address2}) — смена только джойстиком на плате";
        FillSettingsEditors(st);
    }

    /// <summary>
    /// Busy is shown in dark red capitals, free in dark green.
    /// </summary>
    private static void SetOcc(Label lbl, bool busy)
    {
        lbl.Text = busy ? "ЗАНЯТО" : "свободно";
        lbl.ForeColor = busy ? Color.Firebrick : Color.DarkGreen;
    }

    /// <summary>
    /// Device values are normalised before display: a sensitivity other than 1 or 2 shows as 1, and
    /// any non-zero flag shows as 1, e.g. SetStartTune 7 selects the on item. Bytes are clamped
    /// into the spinner ranges: Threshold 0 shows 2, 150 shows 100, DelOn 200 shows 60.
    /// </summary>
    private void FillSettingsEditors(Dip2Status st)
    {
        SelectNamed(_cmbSens, st.Sensitivity is 1 or 2 ? st.Sensitivity : (byte)1);
        _numThr.Value = Clamp(st.Threshold, _numThr);
        SelectNamed(_cmbTune, (byte)(st.SetStartTune != 0 ? 1 : 0));
        _numDelOn.Value = Clamp(st.DelOn, _numDelOn);
        _numDelOff.Value = Clamp(st.DelOff, _numDelOff);
        SelectNamed(_cmbFlagWork, (byte)(st.FlagWork != 0 ? 1 : 0));

        SelectNamed(_cmbSens2, st.Sensitivity2 is 1 or 2 ? st.Sensitivity2 : (byte)1);
        _numThr2.Value = Clamp(st.Threshold2, _numThr2);
        SelectNamed(_cmbTune2, (byte)(st.SetStartTune2 != 0 ? 1 : 0));
        _numDelOn2.Value = Clamp(st.DelOn2, _numDelOn2);
        _numDelOff2.Value = Clamp(st.DelOff2, _numDelOff2);
        SelectNamed(_cmbFilt2, (byte)(st.FlagFilt2 != 0 ? 1 : 0));
        SelectNamed(_cmbFilt3, (byte)(st.FlagFilt3 != 0 ? 1 : 0));
    }

    /// <summary>
    /// Setting NumericUpDown.Value outside Minimum..Maximum throws ArgumentOutOfRangeException, so
    /// device bytes are limited to the spinner's range first.
    /// </summary>
    private static decimal Clamp(byte v, NumericUpDown n)
    {
        return Math.Min(n.Maximum, Math.Max(n.Minimum, v));
    }

    private async Task CalibrateAsync(bool loop1, bool loop2)
    {
        if (!EnsureAppMode())
            return;
        try
        {
            // Sends to the address in the monitoring spinner, which is kept equal to the service
            // spinner.
            var tx = Dip2Protocol.BuildCalibrate((byte)_numAddr.Value, loop1, loop2);
            var rx = await _serial.TransactAsync(tx, 32, 1200, default, 0);
            // The raw reply is logged in hex before the acknowledgement check, so an unexpected
            // reply is still visible.
            AppendStatus("Калибровка: " + HexUtil.ToHex(rx));
            if (!Dip2Protocol.IsSimpleAck(rx, 199))
                AppendStatus("Калибровка: нет подтверждения");
            // Polls afterwards whether or not the device acknowledged, so the display shows the
            // zero values now reported.
            await PollOnceAsync();
        }
        catch (Exception ex)
        {
            AppendStatus("Ошибка калибровки: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the same status request as polling, but also logs the transmitted and received bytes
    /// in hex to the service log.
    /// </summary>
    private async Task ReadSettingsAsync()
    {
        if (!EnsureAppMode())
            return;
        try
        {
            var tx = Dip2Protocol.BuildStatus((byte)_numAddr.Value);
            ServiceLog("TX " + HexUtil.ToHex(tx));
            var rx = await _serial.TransactAsync(tx, 64, 1200, default, 30);
            ServiceLog("RX " + HexUtil.ToHex(rx));
            if (Dip2Protocol.TryParseStatus(rx, out var st))
            {
                ApplyStatusToUi(st);
                ServiceLog("Настройки прочитаны.");
                return;
            }
            ServiceLog("Нет ответа / CRC");
        }
        catch (Exception ex)
        {
            ServiceLog("Ошибка: " + ex.Message);
        }
    }

    private async Task WriteSettingsAsync()
    {
        if (!EnsureAppMode())
            return;
        try
        {
            var addr = (byte)_numAddr.Value;
            // With no earlier status the record starts from defaults: both addresses set to the
            // spinner value and both sensitivities set to 1.
            var st = _lastStatus ?? new Dip2Status
            {
                Address = addr,
                Address2 = addr,
                Sensitivity = 1,
                Sensitivity2 = 1,
            };
            // The address always comes from the spinner, but other fields without editors come
            // from whichever sensor answered last, which can be a different address.
            st.Address = addr;
            st.Sensitivity = NamedValue(_cmbSens);
            // The spinner maxima are 100 and 60, so these casts to byte cannot overflow.
            st.Threshold = (byte)_numThr.Value;
            st.SetStartTune = NamedValue(_cmbTune);
            st.DelOn = (byte)_numDelOn.Value;
            st.DelOff = (byte)_numDelOff.Value;
            st.FlagWork = NamedValue(_cmbFlagWork);
            st.Sensitivity2 = NamedValue(_cmbSens2);
            st.Threshold2 = (byte)_numThr2.Value;
            st.SetStartTune2 = NamedValue(_cmbTune2);
            st.DelOn2 = (byte)_numDelOn2.Value;
            st.DelOff2 = (byte)_numDelOff2.Value;
            st.FlagFilt2 = NamedValue(_cmbFilt2);
            st.FlagFilt3 = NamedValue(_cmbFilt3);

            var tx = Dip2Protocol.BuildWriteSettings(addr, st);
            ServiceLog("TX " + HexUtil.ToHex(tx));
            var rx = await _serial.TransactAsync(tx, 32, 1500, default, 0);
            ServiceLog("RX " + HexUtil.ToHex(rx));
            // Only an acknowledgement matching this code counts as success; it triggers a poll so
            // the editors reload what the device now reports.
            if (Dip2Protocol.IsSimpleAck(rx, 198))
            {
                ServiceLog("Настройки записаны в EEPROM.");
                AppendStatus("Настройки записаны");
                await PollOnceAsync();
                return;
            }
            ServiceLog("Нет подтверждения записи");
        }
        catch (Exception ex)
        {
            ServiceLog("Ошибка: " + ex.Message);
        }
    }

    /// <summary>
    /// Appends a line with an HH:mm:ss timestamp; once the box is disposed the call does nothing.
    /// </summary>
    private void ServiceLog(string msg)
    {
        if (_txtServiceLog.IsDisposed)
            return;
        _txtServiceLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
    }

    /// <summary>
    /// Same conditions as PollOnceAsync's guard, but it tells the user why the request was refused.
    /// </summary>
    private bool EnsureAppMode()
    {
        if (!_serial.IsConnected)
        {
            MessageBox.Show(this, "COM порт не открыт", Text);
            return false;
        }
        if (_bootPanel.IsBusy || _bootPanel.IsBootReady)
        {
            MessageBox.Show(this, "Бутлоадер активен. Завершите прошивку или выйдите в app (Отключить).", Text);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces rather than appends: the single-line box shows only the latest message, cut to 220
    /// characters plus an ellipsis, so a 300-character message shows its first 220.
    /// </summary>
    private void AppendStatus(string msg)
    {
        if (_txtStatus.IsDisposed)
            return;
        _txtStatus.Text = msg.Length > 220 ? msg.Substring(0, 220) + "…" : msg;
    }

    /// <summary>
    /// Pairs a byte with its display text; the ComboBox shows items through ToString.
    /// </summary>
    private sealed class NamedByte
    {
        public byte Value { get; }
        public string Text { get; }

        public NamedByte(byte value, string text)
        {
            Value = value;
            Text = text;
        }

        public override string ToString() => Text;
    }
}
