/*
 * Drives MainForm through its buttons, fields and tabs against a Line script, checking the form's
 * texts and the frames the script logged. Each test runs inside Ui.Run on the shared UI thread,
 * one test at a time, and creates and disposes its own Line and App.
 */
using Dip2Tool;

/// <summary>Each job of the window, as a user runs it, against the device stand-in.</summary>
public class JobTests
{
    [Fact]
    public void Start_ShowsTheFourTabs() => Ui.Run(() =>
    {
        using var app = new App();
        // The tabs must appear in exactly this order.
        var tabs = app.All<TabControl>().First().TabPages.Cast<TabPage>().Select(p => p.Text);
        Assert.Equal(new[] { "Мониторинг", "Сервис", "Бутлоадер", "Руководство" }, tabs);
    });

    [Fact]
    public void ComPort_ListsOpensExchangesClosesAndReportsAFailure() => Ui.Run(() =>
    {
        using var app = new App();
        using (var line = new Line(1))
        {
            app.Open(line);
            // While the port is open the port list is locked.
            Assert.False(app.Beside<ComboBox>("COM:").Enabled);
            app.Click("Запросить");
            app.WaitText("OK addr=1");
            app.Click("Закрыть");
            app.WaitText("ПОРТ ЗАКРЫТ");
            // After closing, polling is disabled and the list can be refreshed again.
            Assert.False(app.Find<Button>("Запросить").Enabled);
            Assert.True(app.Find<Button>("↻").Enabled);
        }
        // The Line is disposed by now, so opening again fails and the error box is answered with
        // OK.
        var box = app.ClickAnswering("Открыть", "OK");
        Assert.StartsWith("Не удалось открыть порт", box);
        Assert.False(app.Find<Button>("Запросить").Enabled);
    });

    [Fact]
    public void PollOnce_FillsLoopsAndReportsAMissingSensor() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.Open(line);
        app.Click("Запросить");
        app.WaitText("OK addr=1 L1=свободно L2=свободно");
        Assert.Equal("свободно", app.Beside<Label>("Петля 1").Text);
        Assert.Equal("свободно", app.Beside<Label>("Петля 2").Text);
        var values = app.Beside<FlowLayoutPanel>("Текущее / Ноль 2").Controls;
        Assert.InRange(int.Parse(values[0].Text), 6008, 6012);
        Assert.Equal("5998", values[1].Text);

        // Line(1) serves no address 2, so this poll gets no valid reply.
        app.Beside<NumericUpDown>("Адрес датчика").Value = 2;
        app.Click("Запросить");
        app.WaitText("Нет ответа / CRC");
    });

    [Fact]
    public void AutoPoll_PollsEverySecondUntilPressedAgain() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.Open(line);
        app.Click("Автозапрос выкл.");
        // While auto-polling, the button is renamed and turns Firebrick, and the single poll is
        // disabled.
        Assert.Equal(Color.Firebrick, app.Find<Button>("Автозапрос вкл.").BackColor);
        Assert.False(app.Find<Button>("Запросить").Enabled);
        // Each status request the script receives logs rx FF 01 C8, the 0xC8 status command to
        // address 1.
        Ui.WaitUntil(() => line.Count("rx FF 01 C8") >= 2, "два опроса", 5000);
        app.Click("Автозапрос вкл.");
        var polls = line.Count("rx FF 01 C8");
        // A second and a half with no new requests shows the timer stopped.
        Ui.Pump(1500);
        Assert.Equal(polls, line.Count("rx FF 01 C8"));
        Assert.True(app.Find<Button>("Запросить").Enabled);
    });

    [Fact]
    public void Zero_SetsTheChosenLoopsZeroToItsCurrentValue() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.Open(line);
        var loop1 = app.Beside<FlowLayoutPanel>("Текущее / Ноль 1").Controls;
        var loop2 = app.Beside<FlowLayoutPanel>("Текущее / Ноль 2").Controls;

        app.Click("Ноль петля 1");
        // Waits until loop 1's zero differs from 4998; loop 2's must stay unchanged after a
        // single-loop zero.
        Ui.WaitUntil(() => loop1[1].Text != "" && loop1[1].Text != "4998", "ноль петли 1");
        Assert.InRange(int.Parse(loop1[1].Text), 5008, 5012);
        Assert.Equal("5998", loop2[1].Text);

        app.Click("Ноль обе");
        Ui.WaitUntil(() => loop2[1].Text != "5998", "ноль петли 2");
        Assert.InRange(int.Parse(loop2[1].Text), 6008, 6012);
    });

    [Fact]
    public void ReadSettings_FillsEditorsAndJournal() => Ui.Run(() =>
    {
        // Two addresses on one line check that the request goes to the address chosen on the
        // Service tab.
        using var line = new Line(1, 3);
        using var app = new App();
        app.Open(line);
        var service = app.Tab("Сервис");
        app.Beside<NumericUpDown>("Адрес датчика", service).Value = 3;
        app.Click("Прочитать");
        app.WaitText("Настройки прочитаны.");
        Assert.True(app.Shows("Адрес в EEPROM датчика: 3 (Addr2=3)"));
        Assert.Equal(20, app.Beside<NumericUpDown>("Порог (2…100)").Value);
        Assert.Equal("низкая", app.Beside<ComboBox>("Чувствительность").Text);
        // The exchange appears in the form's journal as both the sent and the received status
        // frame.
        Assert.True(app.Shows("TX FF 03 C8"));
        Assert.True(app.Shows("RX FF 03 C8"));
    });

    [Fact]
    public void WriteSettings_StoresTheEditedValues() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.Open(line);
        app.Tab("Сервис");
        var threshold = app.Beside<NumericUpDown>("Порог (2…100)");
        var delayOn2 = app.Beside<NumericUpDown>("Задержка вкл. реле, с", occurrence: 1);
        var sync = app.Beside<ComboBox>("Синхронизация:");
        threshold.Value = 35;
        delayOn2.Value = 7;
        sync.SelectedIndex = 1;
        app.Click("Записать");
        app.WaitText("Настройки записаны в EEPROM.");
        // Contains matches without the CRC: after FF 01 C6 come Address2 and the settings in
        // BuildWriteSettings order, so 23 is threshold 35, 14 the second threshold of 20, and 07
        // the second relay-on delay.
        Assert.Equal(1, line.Count("rx FF 01 C6 01 01 23 00 00 00 01 01 14 00 07 00 00 00"));
        app.WaitText("OK addr=1");

        // The editors are changed before reading, so the read must restore the stored values.
        threshold.Value = 50;
        delayOn2.Value = 0;
        sync.SelectedIndex = 0;
        app.Click("Прочитать");
        app.WaitText("Настройки прочитаны.");
        Assert.Equal(35, threshold.Value);
        Assert.Equal(7, delayOn2.Value);
        Assert.Equal("синхро", sync.Text);
    });

    [Fact]
    public void AddressSync_SpinnersFollowEachOther() => Ui.Run(() =>
    {
        using var app = new App();
        var monitor = app.Beside<NumericUpDown>("Адрес датчика", app.Tab("Мониторинг"));
        var service = app.Beside<NumericUpDown>("Адрес датчика", app.Tab("Сервис"));
        var boot = app.Beside<NumericUpDown>("Адрес:", app.Tab("Бутлоадер"));
        // Setting any tab's address spinner updates the other two at once, with no port open.
        monitor.Value = 3;
        Assert.Equal(3, service.Value);
        Assert.Equal(3, boot.Value);
        service.Value = 5;
        Assert.Equal(5, monitor.Value);
        Assert.Equal(5, boot.Value);
    });

    [Fact]
    public void ConnectBootloader_ByCommandAndAfterAReset() => Ui.Run(() =>
    {
        using var line = new Line(1, 3);
        using var app = new App();
        app.ConnectBoot(line);
        Assert.True(app.Shows("МК: ATmega328P, страница 128 B, app до 0x7000"));
        var identifies = line.Count("rx FF 01 B0");
        // After connecting, further Identify frames keep arriving within four seconds without any
        // user action.
        Ui.WaitUntil(() => line.Count("rx FF 01 B0") > identifies, "keep-alive", 4000);

        app.Beside<NumericUpDown>("Адрес:").Value = 3;
        // With command mode off, no jump frame (0xCA) may go out; the script is told to reset
        // address 3 before connecting.
        app.Find<CheckBox>("По команде (приложение → boot)").Checked = false;
        line.Send("reset 3");
        app.Click("Подключить бутлоадер");
        app.WaitText("Бутлоадер на связи, v=2, addr=0x03.");
        Assert.Equal(0, line.Count("rx FF 03 CA"));
    });

    [Fact]
    public void FlashOne_WritesVerifiesAndStartsTheApplication() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.ConnectBoot(line);
        // The path field is found as the first control in the container of the Обзор… button.
        app.Find<Button>("Обзор…").Parent.Controls[0].Text = Hex.Firmware();
        app.AwaitKeepAliveToAbsentSensor(line);
        // The confirmation is answered Yes; the keep-alive to absent sensor 2 must end before
        // flashing's Identify.
        app.ClickAnswering("Прошить", "Yes");
        app.WaitText("Прошивка завершена успешно.", 30000);
        app.AssertKeepAliveEndedBefore("Identify 0xB0...");
        Assert.True(app.Shows("Erase OK."));
        Assert.True(app.Shows("Verify OK."));
        // 300 bytes in 128-byte pages span pages 0, 128 and 256, so verify sends three 0xB2 reads.
        Assert.Equal(3, line.Count("rx FF 01 B2"));
        Assert.Equal(1, line.Count("mode 1 app"));

        app.Tab("Мониторинг");
        app.Click("Запросить");
        app.WaitText("OK addr=1");
    });

    [Fact]
    public void FlashLine_FlashesEachAddressAndSkipsAMissingOne() => Ui.Run(() =>
    {
        using var line = new Line(1, 3);
        using var app = new App();
        app.ConnectBoot(line);
        app.Find<Button>("Обзор…").Parent.Controls[0].Text = Hex.Firmware();
        // The range is given high to low, and the form lists it as 1,2,3.
        app.Find<Label>("1,2,3 или 1-8").Parent.Controls[1].Text = "3-1";
        app.AwaitKeepAliveToAbsentSensor(line);
        app.ClickAnswering("Прошить линию", "Yes");
        // Address 2 is absent, so 2 of 3 succeed and one is counted as an error or skip.
        app.WaitText("Линия: успешно 2, ошибок/пропусков 1.", 60000);
        app.AssertKeepAliveEndedBefore("Линия RS-485:");
        Assert.True(app.Shows("[1,2,3]"));
        Assert.Equal(1, line.Count("mode 1 app"));
        Assert.Equal(1, line.Count("mode 3 app"));
        Assert.Equal(3, line.Count("rx FF 03 B2"));
    });

    [Fact]
    public void LeaveBootloader_SendsGoApp() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.ConnectBoot(line);
        // Leaving is confirmed, after which address 1 is reported once in application mode.
        app.ClickAnswering("Отключить", "Yes");
        app.WaitText("Бутлоадер отключен.");
        Assert.True(app.Shows("Boot: отключен"));
        Assert.Equal(1, line.Count("mode 1 app"));
        Ui.WaitUntil(() => app.Find<Button>("Запросить").Enabled, "опрос снова доступен");
    });

    [Fact]
    public void Chart_DrawsBothLoopsAfterPolls() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.Open(line);
        var chart = app.All<SimpleChart>().Single();
        // Before any poll the chart holds fewer than two points and paints neither colour.
        Assert.Empty(Colours(chart));
        app.Click("Запросить");
        Ui.WaitUntil(() => app.Beside<FlowLayoutPanel>("Текущее / Ноль 1").Controls[0].Text != "", "первый опрос");
        app.Click("Запросить");
        // Waits for two tx FF 01 C8 lines from the script, then pumps so the chart repaints with
        // its second point.
        Ui.WaitUntil(() => line.Count("tx FF 01 C8") == 2, "второй опрос");
        Ui.Pump(300);
        Assert.Equal(2, Colours(chart).Count());
    });

    [Fact]
    public void Manual_ShowsTheShippedDocument() => Ui.Run(() =>
    {
        using var app = new App();
        var text = app.All<TextBox>(app.Tab("Руководство")).Single().Text;
        var shipped = File.ReadAllText(Path.Combine(Repo.Root, "src", "Docs", "manual.txt"));
        // Line endings are normalised on both sides, since the panel rewrites them to
        // Environment.NewLine.
        Assert.Equal(shipped.Replace("\r\n", "\n"), text.Replace("\r\n", "\n"));
    });

    /// <summary>Which of the two line colours the chart's picture holds.</summary>
    private static IEnumerable<int> Colours(Control chart)
    {
        // Renders the control to a bitmap and collects which of the two pen colours appear exactly
        // in any pixel.
        using var bitmap = new Bitmap(chart.Width, chart.Height);
        chart.DrawToBitmap(bitmap, new Rectangle(Point.Empty, chart.Size));
        var wanted = new[] { Color.RoyalBlue.ToArgb(), Color.Firebrick.ToArgb() };
        var seen = new HashSet<int>();
        for (var x = 0; x < bitmap.Width; x++)
            for (var y = 0; y < bitmap.Height; y++)
                if (wanted.Contains(bitmap.GetPixel(x, y).ToArgb()))
                    seen.Add(bitmap.GetPixel(x, y).ToArgb());
        return seen;
    }
}
