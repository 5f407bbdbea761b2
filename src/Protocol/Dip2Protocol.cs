namespace Dip2Tool.Protocol;

/// <summary>
/// Application frames of the ДИП-2 sensor: FF, address, command, data, CRC-16/MODBUS.
/// </summary>
public static class Dip2Protocol
{
    private const byte CmdWriteSettings = 0xC6;
    private const byte CmdCalibrate = 0xC7;
    private const byte CmdStatus = 0xC8;
    private const byte CmdJumpBoot = 0xCA;
    private const int StatusDataLength = 25;

    public static byte[] BuildStatus(byte addr) => ModbusCrc.Append(0xFF, addr, CmdStatus);

    /// <summary>Bit 0 of the mask zeroes loop 1, bit 1 loop 2.</summary>
    public static byte[] BuildCalibrate(byte addr, bool loop1, bool loop2) =>
        ModbusCrc.Append(0xFF, addr, CmdCalibrate, (byte)((loop1 ? 1 : 0) | (loop2 ? 2 : 0)));

    /// <summary>Address2 and the 13 settings. The sensor keeps its EEPROM address.</summary>
    public static byte[] BuildWriteSettings(byte addr, Dip2Status st) =>
        ModbusCrc.Append(0xFF, addr, CmdWriteSettings, st.Address2,
            st.Sensitivity, st.Threshold, st.SetStartTune, st.DelOn, st.DelOff, st.FlagWork,
            st.Sensitivity2, st.Threshold2, st.SetStartTune2, st.DelOn2, st.DelOff2, st.FlagFilt2, st.FlagFilt3);

    /// <summary>The application does not answer it: the sensor restarts into its bootloader.</summary>
    public static byte[] BuildJumpBoot(byte addr) => ModbusCrc.Append(0xFF, addr, CmdJumpBoot);

    /// <summary>True when rx holds FF, any address, code and a good CRC.</summary>
    public static bool IsSimpleAck(byte[] rx, byte code)
    {
        for (var i = 0; i + 5 <= rx.Length; i++)
        {
            if (rx[i] == 0xFF && rx[i + 2] == code && ModbusCrc.Match(rx.AsSpan(i, 3), rx[i + 3], rx[i + 4]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Finds the first status frame in rx with a good CRC. Leading junk and candidates with a bad
    /// CRC are skipped.
    /// </summary>
    public static bool TryParseStatus(byte[] rx, out Dip2Status st)
    {
        st = new Dip2Status();
        const int len = 3 + StatusDataLength + 2;
        for (var i = 0; i + len <= rx.Length; i++)
        {
            if (rx[i] != 0xFF || rx[i + 2] != CmdStatus) continue;
            if (!ModbusCrc.Match(rx.AsSpan(i, len - 2), rx[i + len - 2], rx[i + len - 1])) continue;
            var d = rx.AsSpan(i + 3, StatusDataLength);
            st.Address = d[0];
            st.Address2 = d[1];
            st.Busy1 = d[2] != 0;
            st.Busy2 = d[3] != 0;
            st.Live1 = (ushort)(d[4] << 8 | d[5]);
            st.Middle1 = (ushort)(d[6] << 8 | d[7]);
            st.Live2 = (ushort)(d[8] << 8 | d[9]);
            st.Middle2 = (ushort)(d[10] << 8 | d[11]);
            st.Sensitivity = d[12];
            st.Threshold = d[13];
            st.SetStartTune = d[14];
            st.DelOn = d[15];
            st.DelOff = d[16];
            st.FlagWork = d[17];
            st.Sensitivity2 = d[18];
            st.Threshold2 = d[19];
            st.SetStartTune2 = d[20];
            st.DelOn2 = d[21];
            st.DelOff2 = d[22];
            st.FlagFilt2 = d[23];
            st.FlagFilt3 = d[24];
            return true;
        }
        return false;
    }
}
