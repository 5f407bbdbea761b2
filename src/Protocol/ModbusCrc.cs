namespace Dip2Tool.Protocol;

/// <summary>
/// CRC-16/MODBUS (init 0xFFFF, reflected polynomial 0xA001). Frames carry it low byte first,
/// computed over every byte before it, the leading 0xFF included.
/// </summary>
public static class ModbusCrc
{
    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public static bool Match(ReadOnlySpan<byte> body, byte lo, byte hi)
    {
        var crc = Compute(body);
        return lo == (byte)crc && hi == (byte)(crc >> 8);
    }

    /// <summary>Returns the body followed by its CRC, low byte first.</summary>
    public static byte[] Append(params byte[] body)
    {
        var crc = Compute(body);
        var frame = new byte[body.Length + 2];
        body.CopyTo(frame, 0);
        frame[body.Length] = (byte)crc;
        frame[body.Length + 1] = (byte)(crc >> 8);
        return frame;
    }
}
