namespace Dip2Tool.Boot;

/// <summary>
/// Firmware bytes by flash address, as read from an Intel HEX file.
/// </summary>
public sealed class FlashImage
{
    public Dictionary<uint, byte> Bytes { get; } = new();

    /// <summary>
    /// The pages of the application area that hold any byte, in ascending order. Gaps are filled
    /// with 0xFF, which is what erased flash reads back.
    /// </summary>
    public IEnumerable<(uint Address, byte[] Data)> EnumeratePages()
    {
        var pageSize = (uint)BsrCommands.PageSize;
        var starts = Bytes.Keys.Where(a => a < BsrCommands.AppEnd).Select(a => a - a % pageSize).Distinct().OrderBy(a => a);
        foreach (var start in starts)
        {
            var data = new byte[pageSize];
            for (uint i = 0; i < pageSize; i++)
                data[i] = Bytes.TryGetValue(start + i, out var b) ? b : (byte)0xFF;
            yield return (start, data);
        }
    }
}
