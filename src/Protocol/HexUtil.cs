namespace Dip2Tool.Protocol;

public static class HexUtil
{
    /// <summary>Bytes as upper-case hex pairs separated by spaces: "FF 01 C8".</summary>
    public static string ToHex(byte[] bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));
}
