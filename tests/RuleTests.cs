using Dip2Tool.Boot;
using Dip2Tool.Protocol;

/// <summary>The rules that the jobs rest on: frames, Intel HEX, pages and the boot panel's checks.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a CRC-valid status frame: 0x1388 and 0x137A read as 5000 and 4986 for channel 1, and
    /// 0x1770 and 0x1762 as 6000 and 5986 for channel 2, followed by the bytes 12 through 24.
    /// </summary>
    private static byte[] Status(byte addr, byte busy1) =>
        ModbusCrc.Append(new byte[] { 0xFF, addr, 0xC8, addr, addr, busy1, 0, 0x13, 0x88, 0x13, 0x7A, 0x17, 0x70, 0x17, 0x62 }
            .Concat(Enumerable.Range(12, 13).Select(i => (byte)i)).ToArray());

    [Fact]
    public void Crc_IsModbusLowByteFirst()
    {
        // 0x4B37 is the standard Modbus CRC check value for "123456789".
        Assert.Equal(0x4B37, ModbusCrc.Compute(System.Text.Encoding.ASCII.GetBytes("123456789")));
        // The trailing 41 F6 shows the CRC is appended low byte first.
        Assert.Equal(new byte[] { 0xFF, 0x01, 0xC8, 0x41, 0xF6 }, Dip2Protocol.BuildStatus(1));
    }

    [Fact]
    public void StatusFrame_IsFoundAfterJunkAndABadCrcCandidate()
    {
        var bad = Status(7, 0);
        // Flipping the last CRC byte keeps the frame's shape but makes its checksum fail.
        bad[bad.Length - 1] ^= 0x55;
        // The parser must step past three junk bytes and the bad frame to reach the good frame
        // from address 3.
        var rx = new byte[] { 0x00, 0xFF, 0x12 }.Concat(bad).Concat(Status(3, 1)).ToArray();

        Assert.True(Dip2Protocol.TryParseStatus(rx, out var st));
        Assert.Equal(3, st.Address);
        Assert.True(st.Busy1);
        Assert.False(st.Busy2);
        Assert.Equal(5000, st.Live1);
        Assert.Equal(4986, st.Middle1);
        Assert.Equal(6000, st.Live2);
        Assert.Equal(5986, st.Middle2);
        Assert.Equal(12, st.Sensitivity);
        Assert.Equal(24, st.FlagFilt3);
        // A frame with a broken CRC alone yields no status.
        Assert.False(Dip2Protocol.TryParseStatus(bad, out _));
    }

    [Fact]
    public void SimpleAck_NeedsItsCodeAndAGoodCrc()
    {
        // 0xC7 is 199, the code checked below.
        var ack = ModbusCrc.Append(0xFF, 0x01, 0xC7);
        Assert.True(Dip2Protocol.IsSimpleAck(new byte[] { 0x00 }.Concat(ack).ToArray(), 199));
        Assert.False(Dip2Protocol.IsSimpleAck(ack, 198));
        // Corrupts the CRC's low byte.
        ack[3] ^= 1;
        Assert.False(Dip2Protocol.IsSimpleAck(ack, 199));
    }

    [Fact]
    public void Hex_ExtendedAddressesMoveTheData()
    {
        // The type 4 record sets the upper address to 0x10000, and so does the type 2 record
        // (0x1000 × 16). The data after the type 1 end record is ignored.
        var path = Hex.Write(Hex.Record(0, 0x0010, 0xAA), Hex.Record(4, 0, 0x00, 0x01), Hex.Record(0, 0x0002, 0xBB),
            Hex.Record(2, 0, 0x10, 0x00), Hex.Record(0, 0x0003, 0xCC), Hex.Record(1, 0), Hex.Record(0, 0, 0xDD));
        var image = IntelHexParser.Parse(path);
        Assert.Equal(new Dictionary<uint, byte> { [0x10] = 0xAA, [0x10002] = 0xBB, [0x10003] = 0xCC }, image.Bytes);
    }

    [Fact]
    public void Pages_ArePaddedWithFFAndCutAtAppEnd()
    {
        BsrCommands.ApplyProfile(McuProfile.Atmega328P);
        var image = new FlashImage();
        image.Bytes[0x0081] = 0x11;
        image.Bytes[0x0000] = 0x22;
        image.Bytes[0x6FFF] = 0x33;
        image.Bytes[0x7000] = 0x44;

        var pages = image.EnumeratePages().ToList();

        // Only pages that hold data appear. 0x7000 is dropped as lying past the app end for this
        // profile.
        Assert.Equal(new uint[] { 0x0000, 0x0080, 0x6F80 }, pages.Select(p => p.Address));
        Assert.All(pages, p => Assert.Equal(128, p.Data.Length));
        Assert.Equal(0x22, pages[0].Data[0]);
        Assert.Equal(new byte[] { 0xFF, 0x11, 0xFF }, pages[1].Data.Take(3));
        Assert.Equal(0x33, pages[2].Data[127]);
        Assert.Equal(127, pages[2].Data.Count(b => b == 0xFF));
    }

    [Fact]
    public void BootPanel_ReportsAMissingFileABadHexAndBadLineLists() => Ui.Run(() =>
    {
        using var line = new Line(1);
        using var app = new App();
        app.ConnectBoot(line);
        var hexPath = app.Find<Button>("Обзор…").Parent.Controls[0];

        hexPath.Text = Path.Combine(Path.GetTempPath(), "нет-такого.hex");
        app.Click("Прошить");
        app.WaitText("Выберите HEX файл.");

        var good = Hex.Record(0, 0, 1, 2, 3);
        // Replacing the checksum with "00" makes the second record invalid.
        hexPath.Text = Hex.Write(good, good.Substring(0, good.Length - 2) + "00");
        app.ClickAnswering("Прошить", "Yes");
        app.WaitText("HEX: Строка 2");

        var addresses = app.Find<Label>("1,2,3 или 1-8").Parent.Controls[1];
        foreach (var (list, error) in new[]
                 {
                     ("1,249", "Адрес 249 (broadcast) нельзя"),
                     ("0-2", "Адрес 0 вне диапазона 1…33."),
                     ("34", "Адрес 34 вне диапазона 1…33."),
                     ("1-2-3", "Неверный диапазон: «1-2-3»"),
                     ("x", "Неверный адрес: «x»"),
                 })
        {
            addresses.Text = list;
            app.Click("Прошить линию");
            app.WaitText(error);
        }
        // None of the rejected attempts may have sent a frame starting FF 01 B4 to the device.
        Assert.Equal(0, line.Count("rx FF 01 B4"));
    });
}
