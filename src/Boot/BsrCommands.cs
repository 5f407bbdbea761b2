using Dip2Tool.Protocol;

namespace Dip2Tool.Boot;

/// <summary>
/// Frames of the BSR2 bootloader. The page size and application end come from the MCU profile
/// applied last, and every builder and FlashImage.EnumeratePages use them.
/// </summary>
public static class BsrCommands
{
    public static int PageSize { get; private set; } = McuProfile.Atmega328P.PageSize;
    public static uint AppEnd { get; private set; } = McuProfile.Atmega328P.AppEnd;
    /// <summary>Version reported by the last successful Identify.</summary>
    public static byte BootVersion { get; set; }

    public static void ApplyProfile(McuProfile profile)
    {
        PageSize = profile.PageSize;
        AppEnd = profile.AppEnd;
    }

    /// <summary>FF, address, command, CRC: Identify, Go App, Erase.</summary>
    public static byte[] BuildSimpleCrc(byte addr, byte cmd) => ModbusCrc.Append(0xFF, addr, cmd);

    public static byte[] BuildWritePage(byte addr, uint flashAddr, byte[] page)
    {
        var body = new byte[6 + PageSize];
        WriteHeader(body, addr, 0xB1, flashAddr);
        Array.Copy(page, 0, body, 6, PageSize);
        return ModbusCrc.Append(body);
    }

    public static byte[] BuildReadPage(byte addr, uint flashAddr)
    {
        var body = new byte[6];
        WriteHeader(body, addr, 0xB2, flashAddr);
        return ModbusCrc.Append(body);
    }

    /// <summary>FF, address, command, then the 24-bit flash address, high byte first.</summary>
    private static void WriteHeader(byte[] body, byte addr, byte cmd, uint flashAddr)
    {
        body[0] = 0xFF;
        body[1] = addr;
        body[2] = cmd;
        body[3] = (byte)(flashAddr >> 16);
        body[4] = (byte)(flashAddr >> 8);
        body[5] = (byte)flashAddr;
    }
}
