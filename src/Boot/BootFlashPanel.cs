/*
 * Drives a sensor bootloader over a shared serial link. It enters the bootloader either by sending
 * a jump command or after a manual reset, then identifies it with 0xB0 frames. It then erases,
 * writes page by page, optionally reads back and compares, and starts the application.
 * Single-sensor programming needs the bootloader already identified, while line programming walks
 * a parsed address list and enters, identifies and flashes each sensor in turn. The fields
 * _bootReady, _ioBusy, _programming and the keep-alive timer decide which buttons are enabled and
 * keep the periodic identify from interleaving with other traffic. Replies are scanned for frames
 * starting with 0xFF rather than read at fixed offsets, so leading stray bytes are skipped.
 */
using Dip2Tool.Net;
using Dip2Tool.Protocol;

namespace Dip2Tool.Boot;

/// <summary>
/// Панель перепрошивки датчиков ДИП-2 через бутлоадер по COM-порту.
/// </summary>
public sealed class BootFlashPanel : UserControl
{
    /// <summary>
    /// Timeout in milliseconds for identify and go-app transactions; line programming also uses it
    /// as the pause after sending the jump command.
    /// </summary>
    private const int DefaultTimeoutMs = 1200;

    /// <summary>
    /// Set by AttachLink and may be null or disconnected, so every handler checks it before use.
    /// </summary>
    private SerialLink? _link;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only after a successful identify. It is cleared when the port closes, the device is
    /// sent to its application, or entry fails. It gates single-sensor programming, the disconnect
    /// button and keep-alive.
    /// </summary>
    private bool _bootReady;
    /// <summary>
    /// Created in StartKeepAlive and disposed in StopKeepAlive; null whenever keep-alive is not
    /// running.
    /// </summary>
    private System.Windows.Forms.Timer? _keepAliveTimer;
    /// <summary>
    /// Set while a keep-alive transaction is awaiting; the programming handlers poll it so their
    /// first frames do not overlap the pending reply.
    /// </summary>
    private bool _keepAliveBusy;
    /// <summary>
    /// Set by SetBusy around user-started operations, exposed as IsBusy, and checked by keep-alive
    /// to skip ticks.
    /// </summary>
    private bool _ioBusy;
    /// <summary>
    /// Set only while flashing runs; it keeps the disconnect button disabled, which _ioBusy alone
    /// does not do.
    /// </summary>
    private bool _programming;

    private NumericUpDown _numAddr = null!;
    private CheckBox _chkViaCommand = null!;
    private Label _lblJumpCmd = null!;
    private Button _btnConnectBoot = null!;
    private Label _lblBootStatus = null!;
    private TextBox _txtHexPath = null!;
    private Button _btnBrowse = null!;
    private TextBox _txtFlashAddrs = null!;
    private CheckBox _chkErase = null!;
    private CheckBox _chkVerify = null!;
    private CheckBox _chkGoApp = null!;
    private Button _btnProgram = null!;
    private Button _btnProgramLine = null!;
    private Button _btnCancel = null!;
    private ProgressBar _progress = null!;
    private Label _lblProgress = null!;
    private RichTextBox _txtLog = null!;

    /// <summary>
    /// Raised when _ioBusy changes and when boot readiness actually flips, so a host can re-read
    /// IsBusy and IsBootReady.
    /// </summary>
    public event Action? BusyChanged;
    public bool IsBusy => _ioBusy;
    public bool IsBootReady => _bootReady;

    /// <summary>
    /// Reads the numeric box directly. The setter silently ignores values outside the box's 1..33
    /// range instead of throwing, so assigning 0 leaves the current address unchanged.
    /// </summary>
    public byte SensorAddress
    {
        get => (byte)_numAddr.Value;
        set
        {
            if (value >= _numAddr.Minimum && value <= _numAddr.Maximum)
                _numAddr.Value = value;
        }
    }

    public BootFlashPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        // Starts from the ATmega328P profile. A later identify may switch it through
        // ApplyMcuFromIdentify, and line programming resets it before each run.
        BsrCommands.ApplyProfile(McuProfile.Atmega328P);

        BuildUi();

        // These three calls touch controls, so they can run only after BuildUi has created them.
        UpdateJumpLabel();
        SetBootReady(false);
        UpdateUi();

        // On disposal the timer is stopped and any running flash is signalled, so it stops at its
        // next cancellation check.
        Disposed += (_, _) =>
        {
            StopKeepAlive();
            _cts?.Cancel();
        };
    }

    /// <summary>
    /// Moves the log subscription from the old link to the new one, so messages are neither doubled
    /// nor kept flowing from a replaced link. A null or closed link drops boot readiness and stops
    /// keep-alive.
    /// </summary>
    public void AttachLink(SerialLink? link)
    {
        if (_link is not null)
            _link.Log -= OnLinkLog;
        _link = link;
        if (_link is not null)
            _link.Log += OnLinkLog;
        if (_link is null || !_link.IsConnected)
        {
            SetBootReady(false);
            StopKeepAlive();
        }

        UpdateUi();
    }

    /// <summary>
    /// The bootloader session is treated as lost once the port closes.
    /// </summary>
    public void NotifyPortClosed()
    {
        SetBootReady(false);
        StopKeepAlive();
        UpdateUi();
    }

    /// <summary>
    /// Lines starting with TX or RX are logged as data, lines containing the Russian word for error
    /// as errors, and everything else as info. BeginInvoke is used because the event may be raised
    /// off the UI thread.
    /// </summary>
    private void OnLinkLog(string msg)
    {
        var kind = msg.StartsWith("TX", StringComparison.Ordinal) || msg.StartsWith("RX", StringComparison.Ordinal)
            ? LogKind.Data
            : msg.IndexOf("ошибка", StringComparison.OrdinalIgnoreCase) >= 0
                ? LogKind.Error
                : LogKind.Info;
        BeginInvoke(new Action(() => AppendLog(msg, kind)));
    }

    private void BuildUi()
    {
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            Panel1MinSize = 25,
            Panel2MinSize = 25
        };

        // The first layout is deferred with BeginInvoke until the handle exists. Splitter settings
        // applied before then can be rejected or reset.
        split.HandleCreated += (_, _) => BeginInvoke(() => SplitLayout(split));
        split.SizeChanged += (_, _) => SplitLayout(split);

        var settings = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(4)
        };
        settings.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        settings.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        settings.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        settings.Controls.Add(BuildAddrGroup(), 0, 0);
        settings.Controls.Add(BuildBootGroup(), 0, 1);
        settings.Controls.Add(BuildFirmwareGroup(), 0, 2);

        split.Panel1.Controls.Add(settings);
        split.Panel2.Controls.Add(BuildLogGroup());

        Controls.Add(split);
    }

    /// <summary>
    /// Places the splitter at 55% of the width, clamped between the panel minimums. For width 800
    /// that gives 440, which is inside 220..(800-180-6)=614, so 440 is used. Widths under 400 are
    /// skipped. Exceptions from setting minimums or distance during resizing are swallowed.
    /// </summary>
    private static void SplitLayout(SplitContainer split)
    {
        var width = split.ClientSize.Width;
        if (width < 400) return;
        try
        {
            split.Panel1MinSize = 220;
            split.Panel2MinSize = 180;
            var distance = width * 55 / 100;
            var min = split.Panel1MinSize;
            var max = width - split.Panel2MinSize - split.SplitterWidth;
            if (distance < min) distance = min;
            if (distance > max) distance = max;
            if (distance >= min && distance <= max)
                split.SplitterDistance = distance;
        }
        catch
        {
            /* ignore */
        }
    }

    private GroupBox BuildAddrGroup()
    {
        var gb = new GroupBox
        {
            Text = "Адрес датчика",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(8)
        };
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };

        var addrRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        addrRow.Controls.Add(new Label { Text = "Адрес:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        // The 1..33 range matches the address check in ParseLineAddresses.
        _numAddr = new NumericUpDown { Minimum = 1, Maximum = 33, Value = 1, Width = 70 };
        // Both the address and the mode checkbox feed the displayed jump command, so a change to
        // either rebuilds the label.
        _numAddr.ValueChanged += (_, _) => UpdateJumpLabel();
        addrRow.Controls.Add(_numAddr);
        _chkViaCommand = new CheckBox
        {
            Text = "По команде (приложение → boot)",
            Checked = true,
            AutoSize = true,
            Margin = new Padding(16, 4, 0, 0)
        };
        _chkViaCommand.CheckedChanged += (_, _) => UpdateJumpLabel();
        addrRow.Controls.Add(_chkViaCommand);

        _lblJumpCmd = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 4, 0, 0) };

        row.Controls.Add(addrRow);
        row.Controls.Add(_lblJumpCmd);
        gb.Controls.Add(row);
        return gb;
    }

    private GroupBox BuildBootGroup()
    {
        var gb = new GroupBox
        {
            Text = "Бутлоадер",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(8)
        };
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false };

        _btnConnectBoot = new Button { Text = "Подключить бутлоадер", AutoSize = true, Width = 180 };
        _btnConnectBoot.Click += BtnConnectBoot_Click;
        _lblBootStatus = new Label
        {
            Text = "Boot: не подключен",
            AutoSize = true,
            ForeColor = Color.DarkRed,
            Margin = new Padding(12, 8, 0, 0)
        };

        row.Controls.Add(_btnConnectBoot);
        row.Controls.Add(_lblBootStatus);
        gb.Controls.Add(row);
        return gb;
    }

    /// <summary>
    /// Builds rows for the HEX path, the line address list, the option checkboxes, the three action
    /// buttons, the progress bar and the status label; the last row takes the remaining height.
    /// </summary>
    private GroupBox BuildFirmwareGroup()
    {
        var gb = new GroupBox { Text = "Прошивка", Dock = DockStyle.Fill, Padding = new Padding(8) };
        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6
        };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var hexRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _txtHexPath = new TextBox { Width = 280, Height = 23 };
        _btnBrowse = new Button { Text = "Обзор…", AutoSize = true };
        _btnBrowse.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "Intel HEX (*.hex)|*.hex|All files (*.*)|*.*",
                Title = "HEX приложения ДИП-2"
            };
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
            {
                _txtHexPath.Text = dlg.FileName;
            }
        };
        hexRow.Controls.Add(_txtHexPath);
        hexRow.Controls.Add(_btnBrowse);
        main.Controls.Add(hexRow, 0, 0);

        var linkRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        linkRow.Controls.Add(new Label { Text = "Адреса линии:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        // Defaults to addresses 1 and 3; the text is parsed only when line programming starts.
        _txtFlashAddrs = new TextBox { Width = 160, Text = "1,3", Height = 23 };
        linkRow.Controls.Add(_txtFlashAddrs);
        linkRow.Controls.Add(new Label
        {
            Text = "1,2,3 или 1-8",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(8, 6, 0, 0)
        });
        main.Controls.Add(linkRow, 0, 1);

        var optRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _chkErase = new CheckBox { Text = "Стереть приложение", Checked = true, AutoSize = true };
        _chkVerify = new CheckBox { Text = "Verify", Checked = true, AutoSize = true };
        _chkGoApp = new CheckBox { Text = "Go App", Checked = true, AutoSize = true };
        optRow.Controls.Add(_chkErase);
        optRow.Controls.Add(_chkVerify);
        optRow.Controls.Add(_chkGoApp);
        main.Controls.Add(optRow, 0, 2);

        var btnRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0, 4, 0, 4)
        };
        btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        btnRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));

        _btnProgram = new Button
        {
            Text = "Прошить",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0)
        };
        _btnProgram.Click += BtnProgram_Click;

        _btnProgramLine = new Button
        {
            Text = "Прошить линию",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0)
        };
        _btnProgramLine.Click += BtnProgramLine_Click;

        // Despite sitting next to the programming buttons, this sends the go-app command and ends
        // the bootloader session. It does not cancel a running flash.
        _btnCancel = new Button
        {
            Text = "Отключить",
            Dock = DockStyle.Fill,
            Enabled = false,
            Margin = new Padding(0)
        };
        _btnCancel.Click += BtnCancel_Click;

        btnRow.Controls.Add(_btnProgram, 0, 0);
        btnRow.Controls.Add(_btnProgramLine, 1, 0);
        btnRow.Controls.Add(_btnCancel, 2, 0);
        main.Controls.Add(btnRow, 0, 3);

        _progress = new ProgressBar { Dock = DockStyle.Top, Height = 18 };
        // Static text shown until page progress overwrites it during writing.
        _lblProgress = new Label { AutoSize = true, Text = "boot: bsr_boot_m328p.hex · page 128 · app 0x7000" };
        main.Controls.Add(_progress, 0, 4);
        main.Controls.Add(_lblProgress, 0, 5);

        gb.Controls.Add(main);
        return gb;
    }

    private Control BuildLogGroup()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };

        var bottom = new Button { Text = "Очистить", Dock = DockStyle.Bottom, Height = 28 };
        bottom.Click += (_, _) => _txtLog.Clear();

        _txtLog = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Font = new Font("Consolas", 9f),
            BackColor = Color.WhiteSmoke
        };
        panel.Controls.Add(_txtLog);
        panel.Controls.Add(bottom);
        return panel;
    }

    /// <summary>
    /// In command mode shows the exact jump frame for the current address, otherwise reset
    /// instructions. If building the frame throws, its message is shown instead.
    /// </summary>
    private void UpdateJumpLabel()
    {
        if (_chkViaCommand.Checked)
        {
            try
            {
                var cmd = Dip2Protocol.BuildJumpBoot(SensorAddress);
                _lblJumpCmd.Text = "Команда: " + HexUtil.ToHex(cmd);
            }
            catch (Exception ex)
            {
                _lblJumpCmd.Text = ex.Message;
            }
        }
        else
        {
            _lblJumpCmd.Text = "Режим Reset: сбросьте датчик, затем «Подключить бутлоадер»";
        }
    }

    /// <summary>
    /// Every busy change also notifies listeners and refreshes the buttons, so callers pair
    /// SetBusy(true) with SetBusy(false) in a finally block.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _ioBusy = busy;
        BusyChanged?.Invoke();
        UpdateUi();
    }

    /// <summary>
    /// Readiness also starts or stops keep-alive, so the flag and the timer never diverge.
    /// BusyChanged fires only on a real transition, not when just the detail text changes.
    /// </summary>
    private void SetBootReady(bool ready, string? detail = null)
    {
        var was = _bootReady;
        _bootReady = ready;
        if (ready)
        {
            _lblBootStatus.Text = detail ?? "Boot: OK";
            _lblBootStatus.ForeColor = Color.DarkGreen;
            StartKeepAlive();
        }
        else
        {
            _lblBootStatus.Text = detail ?? "Boot: не подключен";
            _lblBootStatus.ForeColor = Color.DarkRed;
            StopKeepAlive();
        }
        if (was != ready) BusyChanged?.Invoke();
    }

    /// <summary>
    /// Connect and line programming need only an open port. Single programming and disconnect also
    /// need an identified bootloader. Disconnect ignores _ioBusy but is blocked while programming.
    /// </summary>
    private void UpdateUi()
    {
        var connected = _link?.IsConnected == true;
        _btnConnectBoot.Enabled = connected && !_ioBusy;
        _btnProgram.Enabled = connected && _bootReady && !_ioBusy;
        _btnProgramLine.Enabled = connected && !_ioBusy;
        _btnCancel.Enabled = connected && _bootReady && !_programming;
        _numAddr.Enabled = !_ioBusy;
        _chkViaCommand.Enabled = !_ioBusy;
        _btnBrowse.Enabled = !_ioBusy;
        _txtFlashAddrs.Enabled = !_ioBusy;
    }

    /// <summary>
    /// Stops any previous timer first, so at most one exists; every 2.5 s it sends an identify
    /// frame to the current address.
    /// </summary>
    private void StartKeepAlive()
    {
        StopKeepAlive();
        _keepAliveTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        _keepAliveTimer.Tick += KeepAlive_Tick;
        _keepAliveTimer.Start();
    }

    private void StopKeepAlive()
    {
        if (_keepAliveTimer is null) return;
        _keepAliveTimer.Stop();
        _keepAliveTimer.Tick -= KeepAlive_Tick;
        _keepAliveTimer.Dispose();
        _keepAliveTimer = null;
    }

    /// <summary>
    /// Skips the tick if the link is closed, boot is not ready, another operation is busy, or a
    /// previous keep-alive is still awaiting. A missing reply is only logged as a warning and
    /// readiness is kept. Exceptions are swallowed so a tick never reaches the message loop.
    /// </summary>
    private async void KeepAlive_Tick(object? sender, EventArgs e)
    {
        var link = _link;
        if (link is null || !link.IsConnected || !_bootReady || _keepAliveBusy || _ioBusy) return;
        _keepAliveBusy = true; // занимаем до конца await
        try
        {
            var cmd = BsrCommands.BuildSimpleCrc(SensorAddress, 0xB0);
            // minResponseLength 12 matches the shortest buffer LooksLikeIdentify can accept.
            var rx = await link.TransactAsync(cmd, 64, 800, minResponseLength: 12);
            if (!LooksLikeIdentify(rx, out _, out _, out _))
                AppendLog("Keep-alive: boot не ответил (канал оставляем).", LogKind.Warn);
        }
        catch
        {
            /* ignore */
        }
        finally
        {
            _keepAliveBusy = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, defaulting to No, then sends 0xB3. The session is marked ended
    /// whether or not a reply arrives.
    /// </summary>
    private async void BtnCancel_Click(object? sender, EventArgs e)
    {
        if (_programming || !_bootReady || _link?.IsConnected != true) return;
        if (MessageBox.Show(FindForm(), $"Отключить бутлоадер и перейти в приложение?\r\nАдрес: {SensorAddress}",
                "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        SetBusy(true);
        try
        {
            // Keep-alive is stopped first so its identify frame cannot follow the go command.
            StopKeepAlive();
            AppendLog("Отключение (Go App)...", LogKind.Info);
            var go = BsrCommands.BuildSimpleCrc(SensorAddress, 0xB3);
            try
            {
                await _link!.TransactAsync(go, 16, DefaultTimeoutMs, minResponseLength: 0);
            }
            catch
            {
                /* устройство перезапускается — timeout нормален */
            }
            SetBootReady(false, "Boot: отключен");
            AppendLog("Бутлоадер отключен.", LogKind.Ok);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Command mode sends the jump frame without waiting for an acknowledgement and pauses 700 ms.
    /// Reset mode only waits 800 ms while the user resets the sensor. Busy covers the whole
    /// sequence, and readiness is set only by a successful identify.
    /// </summary>
    private async void BtnConnectBoot_Click(object? sender, EventArgs e)
    {
        var link = _link;
        if (link is null || !link.IsConnected)
        {
            AppendLog("Сначала откройте COM-порт.", LogKind.Error);
            return;
        }

        SetBusy(true);
        SetBootReady(false, "Boot: подключение...");
        try
        {
            if (_chkViaCommand.Checked)
            {
                var cmd = Dip2Protocol.BuildJumpBoot(SensorAddress);
                AppendLog("Режим: по команде → " + HexUtil.ToHex(cmd), LogKind.Data);
                await link.SendAsync(cmd);
                AppendLog("Команда ушла (ACK не ждём).", LogKind.Info);
                await Task.Delay(700);
            }
            else
            {
                AppendLog("Режим Reset → boot на 9600.", LogKind.Warn);
                await Task.Delay(800);
            }

            if (!await TryIdentifyBootAsync())
            {
                SetBootReady(false, "Boot: нет ответа");
                AppendLog("Бутлоадер не ответил. ДИП-2: FF <addr> CA + CRC.", LogKind.Error);
            }
        }
        catch (Exception ex)
        {
            SetBootReady(false, "Boot: ошибка");
            AppendLog("Boot: " + ex.Message, LogKind.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sends a single 0xFF on its own, then pauses 80 ms before the first identify frame.
    /// </summary>
    private async Task SendBaudSyncAsync()
    {
        // Автобод-синхронизация: одиночный 0xFF в простое.
        await _link!.SendAsync(new byte[] { 0xFF });
        await Task.Delay(80);
    }

    /// <summary>
    /// Makes up to 12 identify attempts with a 100 ms pause after each miss. On success it stores
    /// the version, applies the reported MCU profile and sets readiness, which starts keep-alive.
    /// Failure returns false and leaves readiness as it was.
    /// </summary>
    private async Task<bool> TryIdentifyBootAsync()
    {
        AppendLog("Identify 0xB0...", LogKind.Info);
        await SendBaudSyncAsync();
        for (var attempt = 1; attempt <= 12; attempt++)
        {
            var id = BsrCommands.BuildSimpleCrc(SensorAddress, 0xB0);
            var rx = await _link!.TransactAsync(id, 64, DefaultTimeoutMs, minResponseLength: 12);
            if (LooksLikeIdentify(rx, out var version, out var pageSize, out var mcuId))
            {
                BsrCommands.BootVersion = version;
                ApplyMcuFromIdentify(pageSize, mcuId);
                SetBootReady(true, $"Boot: OK  v{version}");
                AppendLog($"Бутлоадер на связи, v={version}, addr=0x{SensorAddress:X2}.", LogKind.Ok);
                return true;
            }
            if (attempt < 12)
                AppendLog($"Identify попытка {attempt}/12 — нет ответа...", LogKind.Data);
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// An unknown MCU id falls back to the ATmega328P profile. A reported page size of 64, 128 or
    /// 256 that differs from the profile only produces a warning; the profile's page size is what
    /// gets used.
    /// </summary>
    private void ApplyMcuFromIdentify(int pageSize, byte mcuId)
    {
        var profile = McuProfile.ById(mcuId) ?? McuProfile.Atmega328P;
        BsrCommands.ApplyProfile(profile);
        AppendLog($"МК: {profile.Name}, страница {profile.PageSize} B, app до 0x{profile.AppEnd:X}", LogKind.Ok);
        if (pageSize is 64 or 128 or 256 && pageSize != profile.PageSize)
            AppendLog($"Identify page={pageSize} (профиль {profile.PageSize})", LogKind.Warn);
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, and treats a token with a dash as a range whose
    /// reversed ends are swapped. For example "3, 1-2;2" gives 1,2,3, sorted and deduplicated.
    /// Empty input, values not fitting a byte, 249, or anything outside 1..33 throw with a message
    /// the caller logs.
    /// </summary>
    private List<byte> ParseLineAddresses(string text)
    {
        var set = new SortedSet<byte>();
        foreach (var raw in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0))
        {
            if (raw.IndexOf('-') >= 0)
            {
                var parts = raw.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                if (parts.Length != 2 || !byte.TryParse(parts[0], out var from) || !byte.TryParse(parts[1], out var until))
                    throw new Exception($"Неверный диапазон: «{raw}»");
                if (from > until) (from, until) = (until, from);
                // The loop counter is an int because a byte counter would wrap at 255 and never
                // exceed an upper bound of 255.
                for (int a = from; a <= until; a++)
                    set.Add((byte)a);
            }
            else if (byte.TryParse(raw, out var one))
            {
                set.Add(one);
            }
            else
            {
                throw new Exception($"Неверный адрес: «{raw}»");
            }
        }

        if (set.Count == 0) throw new Exception("Укажите адреса, например: 1,2,3 или 1-8");
        foreach (var a in set)
        {
            // Tested before the range check so 249 gets its own broadcast message.
            if (a == 0xF9)
                throw new Exception("Адрес 249 (broadcast) нельзя: CA только на свой адрес.");
            if (a is < 1 or > 33)
                throw new Exception($"Адрес {a} вне диапазона 1…33.");
        }

        return set.ToList();
    }

    /// <summary>
    /// Validates the port, file and addresses, asks for confirmation and parses the HEX once. Then
    /// for each address it sends the jump command, identifies the sensor and calls FlashAsync with
    /// go-app forced. A sensor that does not answer or fails is counted and the run moves on to the
    /// next address.
    /// </summary>
    private async void BtnProgramLine_Click(object? sender, EventArgs e)
    {
        var link = _link;
        if (link is null || !link.IsConnected)
        {
            AppendLog("Сначала откройте COM.", LogKind.Error);
            return;
        }
        if (string.IsNullOrWhiteSpace(_txtHexPath.Text) || !File.Exists(_txtHexPath.Text))
        {
            AppendLog("Выберите HEX файл.", LogKind.Error);
            return;
        }

        List<byte> addrs;
        try
        {
            addrs = ParseLineAddresses(_txtFlashAddrs.Text);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message, LogKind.Error);
            return;
        }

        var fileName = Path.GetFileName(_txtHexPath.Text);
        if (MessageBox.Show(FindForm(),
                "Прошить линию?\r\nАдреса: " + string.Join(", ", addrs) + $"\r\nФайл: {fileName}",
                "Подтверждение прошивки линии", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        FlashImage image;
        try
        {
            image = IntelHexParser.Parse(_txtHexPath.Text);
        }
        catch (Exception ex)
        {
            AppendLog("HEX: " + ex.Message, LogKind.Error);
            return;
        }

        if (image.Bytes.Count == 0)
        {
            AppendLog("В HEX нет данных приложения.", LogKind.Error);
            return;
        }

        // A new token source per run; storing it in _cts lets disposal cancel the run.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _programming = true;
        SetBusy(true);
        _progress.Value = 0;
        StopKeepAlive();
        // Waits up to 50×20 ms = 1 s for an in-flight keep-alive transaction to finish before
        // using the link.
        for (var i = 0; i < 50 && _keepAliveBusy; i++)
            await Task.Delay(20, ct);
        // Line mode always enters boot by command and starts from the default profile; each
        // sensor's identify may change the profile.
        _chkViaCommand.Checked = true;
        BsrCommands.ApplyProfile(McuProfile.Atmega328P);

        var okCount = 0;
        var failCount = 0;
        try
        {
            AppendLog($"Линия RS-485: {addrs.Count} датчик(ов) [{string.Join(",", addrs)}], по одному в boot.", LogKind.Info);
            foreach (var addr in addrs)
            {
                ct.ThrowIfCancellationRequested();
                AppendLog($"——— Адрес {addr} (0x{addr:X2}) ———", LogKind.Ok);
                // TryIdentifyBootAsync and FlashAsync read the target from SensorAddress, so it
                // must be set first.
                SensorAddress = addr;
                SetBootReady(false, "Boot: вход…");

                var jump = Dip2Protocol.BuildJumpBoot(addr);
                // Flushing before the jump and again after the wait discards stale bytes and
                // anything the device sends while switching, so identify parses only fresh
                // replies.
                link.FlushRx();
                await link.SendAsync(jump, ct);
                AppendLog("→ boot: " + HexUtil.ToHex(jump), LogKind.Data);
                await Task.Delay(DefaultTimeoutMs, ct);
                link.FlushRx();

                if (!await TryIdentifyBootAsync())
                {
                    AppendLog($"Адрес {addr}: нет ответа boot — пропуск.", LogKind.Warn);
                    failCount++;
                    continue;
                }

                try
                {
                    await Task.Delay(150, ct);
                    link.FlushRx();
                    // alreadyIdentified skips a second identify. forceGoApp makes each sensor
                    // leave boot before the next address is entered on the shared line.
                    await FlashAsync(image, ct, alreadyIdentified: true, forceGoApp: true);
                    okCount++;
                    AppendLog($"Адрес {addr}: готово.", LogKind.Ok);
                }
                catch (Exception ex)
                {
                    AppendLog($"Адрес {addr}: {ex.Message}", LogKind.Error);
                    failCount++;
                    // After a failure, tries to send the sensor to its application so it does not
                    // stay in boot; errors here are ignored.
                    try
                    {
                        var go = BsrCommands.BuildSimpleCrc(addr, 0xB3);
                        await link.TransactAsync(go, 16, 2000, ct, minResponseLength: 0);
                    }
                    catch
                    {
                    }
                    SetBootReady(false);
                }
                finally
                {
                    link.FlushRx();
                    // A 2 s gap with flushes on both sides keeps one sensor's restart output away
                    // from the next identify.
                    await Task.Delay(2000, ct);
                    link.FlushRx();
                }
            }

            AppendLog($"Линия: успешно {okCount}, ошибок/пропусков {failCount}.",
                okCount > 0 ? LogKind.Ok : LogKind.Error);
        }
        catch (OperationCanceledException)
        {
            AppendLog("Прошивка линии отменена.", LogKind.Warn);
        }
        catch (Exception ex)
        {
            AppendLog("Линия: " + ex.Message, LogKind.Error);
        }
        finally
        {
            // Restores logging and the post-write delay that FlashAsync changed, even after
            // exceptions. Link errors are swallowed so the rest of the cleanup still runs.
            try { if (_link is not null) { _link.QuietIo = false; _link.PostWriteMs = 30; } } catch { }
            _programming = false;
            SetBusy(false);
            // Keep-alive resumes only while the bootloader is still considered connected; after
            // go-app readiness has been cleared, so it stays off.
            if (_bootReady && _link?.IsConnected == true) StartKeepAlive();
        }
    }

    /// <summary>
    /// Programs the already-identified sensor at SensorAddress. Unlike line mode, erase, verify and
    /// go-app follow the checkboxes, and FlashAsync identifies again before writing.
    /// </summary>
    private async void BtnProgram_Click(object? sender, EventArgs e)
    {
        if (!_bootReady || _link?.IsConnected != true)
        {
            AppendLog("Сначала: Открыть COM → Подключить бутлоадер.", LogKind.Error);
            return;
        }
        if (string.IsNullOrWhiteSpace(_txtHexPath.Text) || !File.Exists(_txtHexPath.Text))
        {
            AppendLog("Выберите HEX файл.", LogKind.Error);
            return;
        }

        var fileName = Path.GetFileName(_txtHexPath.Text);
        if (MessageBox.Show(FindForm(), $"Прошить датчик?\r\nАдрес: {SensorAddress}\r\nФайл: {fileName}",
                "Подтверждение прошивки", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        FlashImage image;
        try
        {
            image = IntelHexParser.Parse(_txtHexPath.Text);
        }
        catch (Exception ex)
        {
            AppendLog("HEX: " + ex.Message, LogKind.Error);
            return;
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _programming = true;
        SetBusy(true);
        _progress.Value = 0;
        StopKeepAlive();
        // дать keep-alive дочитать свою транзакцию — ждём конца его await, не глуша
        for (var i = 0; i < 50 && _keepAliveBusy; i++)
            await Task.Delay(20, ct);
        try
        {
            await FlashAsync(image, ct);
            AppendLog("Прошивка завершена успешно.", LogKind.Ok);
        }
        catch (OperationCanceledException)
        {
            AppendLog("Отменено.", LogKind.Warn);
        }
        catch (Exception ex)
        {
            AppendLog("Прошивка: " + ex.Message, LogKind.Error);
        }
        finally
        {
            try { if (_link is not null) { _link.QuietIo = false; _link.PostWriteMs = 30; } } catch { }
            _programming = false;
            SetBusy(false);
            if (_bootReady && _link?.IsConnected == true) StartKeepAlive();
        }
    }

    /// <summary>
    /// Runs an optional identify, image checks, optional erase, page writes with retries, optional
    /// read-back verify and optional go-app, throwing on any failure. After writing it leaves
    /// QuietIo on and PostWriteMs at 0, so callers restore both in their finally blocks.
    /// </summary>
    private async Task FlashAsync(FlashImage image, CancellationToken ct,
        bool alreadyIdentified = false, bool forceGoApp = false)
    {
        // Captured once so every frame of this run goes to the same address even if the numeric
        // box changes.
        var addr = SensorAddress;
        _link!.FlushRx();

        if (!alreadyIdentified && !await TryIdentifyBootAsync())
            throw new Exception("Потеряна связь с boot.");

        var pages = image.EnumeratePages().ToList();
        if (pages.Count == 0)
            throw new Exception("В HEX нет данных приложения.");

        // Images with no byte at address 0 are refused.
        if (!image.Bytes.ContainsKey(0))
            throw new Exception("В HEX нет вектора сброса (0x0000).");

        AppendLog($"Прошивка addr=0x{addr:X2}: {pages.Count} стр., {image.Bytes.Count} байт, page={BsrCommands.PageSize}", LogKind.Info);

        if (_chkErase.Checked)
        {
            // The erase timeout scales with the number of pages in the application area: 6 ms per
            // page plus 2300, clamped to 2.5..12 s. For example, AppEnd 0x7000 with 128-byte pages
            // gives 224 pages and 224*6+2300 = 3644 ms.
            var n = Math.Max(1, (int)(BsrCommands.AppEnd / (uint)BsrCommands.PageSize));
            var eraseTimeout = Math.Min(12000, Math.Max(2500, n * 6 + 2300));
            AppendLog($"Erase (~{n * 6 / 1000.0:0.0} с)...", LogKind.Warn);
            var eraseOk = false;
            _link.QuietIo = true; // не спамим фреймами boot в лог во время erase
            try
            {
                // Erase может разово остаться без ответа — пробуем несколько раз.
                for (var attempt = 1; attempt <= 4; attempt++)
                {
                    _link.FlushRx();
                    await _link.SendAsync(BsrCommands.BuildSimpleCrc(addr, 0xB4), ct);
                    // The reply is collected by WaitForAckFrameAsync instead of a fixed-length
                    // read, because the status frame may arrive late or among other bytes.
                    var ackFrame = await WaitForAckFrameAsync(eraseTimeout, ct);
                    if (IsAckOk(ackFrame)) { eraseOk = true; break; }
                    // Up to 4 attempts with 200 ms between them; exhausting all of them throws.
                    AppendLog($"Erase повтор {attempt}/4: {DescribeAck(ackFrame)}", LogKind.Warn);
                    await Task.Delay(200, ct);
                }
            }
            finally
            {
                _link.QuietIo = false;
            }
            if (!eraseOk) throw new Exception("Erase failed");
            AppendLog("Erase OK.", LogKind.Ok);
            await Task.Delay(120, ct);
            _link.FlushRx();
        }

        // The progress bar is reused: writing fills it to the page count, then verify refills it
        // from 1.
        _progress.Maximum = pages.Count;
        _link.QuietIo = true;   // фреймы каждой стр. не в лог — иначе прошивка тонет в строках
        // Drops the extra delay after each write for speed; callers set it back to 30.
        _link.PostWriteMs = 0;
        AppendLog($"Запись 0xB1 целыми страницами по {BsrCommands.PageSize} B...", LogKind.Info);
        for (var i = 0; i < pages.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (flashAddr, page) = pages[i];
            var pageOk = false;
            string? lastErr = null;
            // После NACK — повтор страницы (до 8 раз) с паузой.
            for (var attempt = 1; attempt <= 8; attempt++)
            {
                _link.FlushRx();
                // Each attempt resends the whole page after clearing the receive buffer, so a late
                // reply to an earlier attempt is not taken as this one's. Eight NACKs or silences
                // abort with the last description.
                await _link.SendAsync(BsrCommands.BuildWritePage(addr, flashAddr, page), ct);
                var ackFrame = await WaitForAckFrameAsync(1500, ct);
                if (IsAckOk(ackFrame))
                {
                    pageOk = true;
                    break;
                }
                lastErr = DescribeAck(ackFrame);
                AppendLog($"Повтор {attempt}/8 @ 0x{flashAddr:X5}: {lastErr}", LogKind.Warn);
                await Task.Delay(40, ct);
            }
            if (!pageOk)
                throw new Exception($"Write failed at 0x{flashAddr:X5}: {lastErr}");

            _progress.Value = i + 1;
            _lblProgress.Text = $"Page {i + 1}/{pages.Count} @ 0x{flashAddr:X5}";
        }

        if (_chkVerify.Checked)
        {
            AppendLog("Verify 0xB2...", LogKind.Info);
            var verifyRepeats = 0;
            for (var i = 0; i < pages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (flashAddr, page) = pages[i];
                byte[]? data = null;
                for (var attempt = 1; attempt <= 5; attempt++)
                {
                    // сбрасываем RX перед каждым новым чтением
                    _link.FlushRx();
                    var readCmd = BsrCommands.BuildReadPage(addr, flashAddr);
                    // The expected reply is 3 header bytes, one page of data and 2 CRC bytes, so
                    // 133 bytes for 128-byte pages. The receive limit allows 16 extra bytes.
                    var respLen = 3 + BsrCommands.PageSize + 2;
                    var rx = await _link.TransactAsync(readCmd, respLen + 16, 3000, ct, minResponseLength: respLen);
                    // A bad CRC, short read or wrong data length counts as a repeat; each page
                    // gets up to 5 reads before giving up.
                    if (TryParseReadPage(rx, out data) && data.Length == BsrCommands.PageSize)
                        break;
                    data = null;
                    verifyRepeats++;
                    await Task.Delay(40, ct);
                }
                if (data is null)
                    throw new Exception($"Verify read failed @ 0x{flashAddr:X5}");
                // Compares every byte of the page and reports the absolute address of the first
                // difference.
                for (var b = 0; b < BsrCommands.PageSize; b++)
                {
                    if (data[b] != page[b])
                        throw new Exception($"Verify mismatch @ 0x{flashAddr + b:X5}");
                }
                _progress.Value = i + 1;
            }
            if (verifyRepeats > 0)
                AppendLog($"Verify: {verifyRepeats} повтор(ов) дочитывания COM — данные совпали.", LogKind.Ok);
            else
                AppendLog("Verify OK.", LogKind.Ok);
        }

        // Line mode forces this step. Readiness is cleared afterwards because the device has left
        // the bootloader.
        if (_chkGoApp.Checked || forceGoApp)
        {
            AppendLog("Go application (WDT)...", LogKind.Info);
            var go = BsrCommands.BuildSimpleCrc(addr, 0xB3);
            try
            {
                await _link.TransactAsync(go, 16, DefaultTimeoutMs, ct, minResponseLength: 0);
            }
            catch
            {
                /* устройство сразу перезагружается */
            }
            SetBootReady(false, "Boot: приложение");
            AppendLog("Контроллер перезапущен.", LogKind.Ok);
        }
    }

    /// <summary>
    /// Ждёт ответ устройства на пишущую команду: накапливает принятые порции
    /// в буфер, пока в нём не появится кадр ACK/NACK или не истечёт таймаут.
    /// </summary>
    private async Task<byte[]> WaitForAckFrameAsync(int timeoutMs, CancellationToken ct)
    {
        // Gathers chunks until the buffer holds an OK ACK or any FF ?? FD status frame, or time
        // runs out. Each receive waits 40..250 ms, bounded by the time remaining. Past 48 bytes
        // the buffer is cut to its last 24, so a frame split across chunks can still match while
        // stray bytes cannot grow it. On timeout it returns whatever arrived, possibly empty,
        // which DescribeAck reports as no answer.
        var buffer = new List<byte>(32);
        // Differences of Environment.TickCount stay correct across its wraparound because int
        // subtraction is unchecked by default.
        var start = Environment.TickCount;
        while (Environment.TickCount - start < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            var wait = Math.Min(250, Math.Max(40, timeoutMs - (Environment.TickCount - start)));
            var part = await _link!.ReceiveAsync(32, wait, ct);
            if (part.Length == 0) continue;
            buffer.AddRange(part);
            var rx = buffer.ToArray();
            if (IsAckOk(rx) || HasAckCode(rx)) return rx;
            if (buffer.Count > 48) buffer.RemoveRange(0, buffer.Count - 24);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Searches for FF, an unchecked address byte, B0 and the BSR2 tag. The version, page-size byte
    /// and MCU id follow at offsets 7, 8 and 9. The first matching frame wins; with no match all
    /// outputs stay zero.
    /// </summary>
    private static bool LooksLikeIdentify(byte[] rx, out byte ver, out int pageSize, out byte mcuId)
    {
        ver = 0;
        pageSize = 0;
        mcuId = 0;
        // Ответ Identify: FF, addr, B0, "BSR2", ver, page, mcuId.
        for (var i = 0; i + 11 < rx.Length; i++)
        {
            if (rx[i] != 0xFF || rx[i + 2] != 0xB0) continue;
            if (rx[i + 3] != 0x42 || rx[i + 4] != 0x53 || rx[i + 5] != 0x52 || rx[i + 6] != 0x32)
                continue;
            ver = rx[i + 7];
            pageSize = rx[i + 8];
            mcuId = rx[i + 9];
            return true;
        }
        return false;
    }

    /// <summary>
    /// An OK acknowledgement is the three bytes FF D1 FD anywhere in the buffer.
    /// </summary>
    private static bool IsAckOk(byte[] rx)
    {
        for (var i = 0; i + 2 < rx.Length; i++)
        {
            if (rx[i] == 0xFF && rx[i + 1] == 0xD1 && rx[i + 2] == 0xFD)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches any status frame, FF then any code then FD, so waiting also stops on NACKs.
    /// </summary>
    private static bool HasAckCode(byte[] rx)
    {
        for (var i = 0; i + 2 < rx.Length; i++)
        {
            if (rx[i] == 0xFF && rx[i + 2] == 0xFD)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Translates the middle byte of the first status frame into text. With no frame it reports no
    /// answer for an empty buffer and an unknown answer otherwise.
    /// </summary>
    private static string DescribeAck(byte[] rx)
    {
        for (var i = 0; i + 2 < rx.Length; i++)
        {
            if (rx[i] != 0xFF || rx[i + 2] != 0xFD) continue;
            var code = rx[i + 1];
            return code switch
            {
                0xD1 => "ACK OK",
                0xD0 => "NACK CRC/данные",
                0xD2 => "NACK RX timeout",
                0xD3 => "NACK адрес",
                _ => $"код 0x{code:X2}"
            };
        }
        return rx.Length == 0 ? "нет ответа" : "неизвестный ответ";
    }

    /// <summary>
    /// Looks for FF, an address byte and B2, followed by one page and a Modbus CRC covering header
    /// and data. Candidates whose CRC does not match are skipped and scanning continues. The length
    /// comes from the current PageSize, so the active profile must match the device.
    /// </summary>
    private static bool TryParseReadPage(byte[] rx, out byte[] data)
    {
        data = Array.Empty<byte>();
        var len = 3 + BsrCommands.PageSize + 2;
        for (var i = 0; i + len - 1 < rx.Length; i++)
        {
            if (rx[i] != 0xFF || rx[i + 2] != 0xB2) continue;
            var body = rx.AsSpan(i, len - 2);
            if (!ModbusCrc.Match(body, rx[i + len - 2], rx[i + len - 1])) continue;
            data = rx.AsSpan(i + 3, BsrCommands.PageSize).ToArray();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Must run on the UI thread and returns quietly once the log box is disposed. The caret moves
    /// to the end before the colour is set, so only the new line takes that colour.
    /// </summary>
    private void AppendLog(string msg, LogKind kind)
    {
        if (_txtLog.IsDisposed) return;
        var color = kind switch
        {
            LogKind.Ok => Color.DarkGreen,
            LogKind.Warn => Color.DarkOrange,
            LogKind.Error => Color.Firebrick,
            LogKind.Data => Color.DimGray,
            _ => Color.Black
        };
        _txtLog.SelectionStart = _txtLog.TextLength;
        _txtLog.SelectionColor = color;
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        _txtLog.ScrollToCaret();
    }
}
