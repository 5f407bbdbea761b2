/*
 * Turns an Intel HEX file into a FlashImage of byte values keyed by absolute address. Parse reads
 * the lines in order and keeps a base address set by 02 and 04 records, which applies to every
 * later data record until the next such record. ParseRecord checks each line's shape, length and
 * checksum before Parse looks at the record type.
 */
using System.Globalization;

namespace Dip2Tool.Boot;

/// <summary>
/// Reads an Intel HEX file: data (00), end (01), extended segment (02) and extended linear (04)
/// address records. Start address records (03, 05) are ignored.
/// </summary>
public static class IntelHexParser
{
    public static FlashImage Parse(string path)
    {
        var image = new FlashImage();
        uint baseAddr = 0;
        // Blank lines are counted too, so the numbers in error messages match the file's own
        // lines.
        var lineNo = 0;
        foreach (var raw in File.ReadLines(path))
        {
            lineNo++;
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var rec = ParseRecord(line, lineNo);
            var type = rec[3];
            switch (type)
            {
                case 0x00:
                    var offset = (uint)(rec[1] << 8 | rec[2]);
                    // A later record for the same address overwrites the earlier byte.
                    for (var i = 0; i < rec[0]; i++)
                        image.Bytes[baseAddr + offset + (uint)i] = rec[4 + i];
                    break;
                case 0x01:
                    // Lines after the end record are never read; a file without one ends at its
                    // last line instead.
                    return image;
                case 0x02:
                case 0x04:
                    if (rec[0] != 2)
                        throw new FormatException($"Строка {lineNo}: запись {type:X2} должна содержать 2 байта.");
                    var value = (uint)(rec[4] << 8 | rec[5]);
                    // Example: an 02 record holding 1000 gives base 0x10000, and an 04 record
                    // holding 0001 gives the same base.
                    baseAddr = type == 0x02 ? value << 4 : value << 16;
                    break;
                case 0x03:
                case 0x05:
                    break;
                default:
                    throw new FormatException($"Строка {lineNo}: неизвестный тип записи {type:X2}.");
            }
        }
        return image;
    }

    /// <summary>Returns length, address (2), type, data and checksum as bytes, checksum verified.</summary>
    private static byte[] ParseRecord(string line, int lineNo)
    {
        // Eleven characters is the colon plus five bytes: length, two address bytes, type and
        // checksum; an odd length means whole hex pairs.
        if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
            throw new FormatException($"Строка {lineNo}: не запись Intel HEX.");
        var rec = new byte[(line.Length - 1) / 2];
        for (var i = 0; i < rec.Length; i++)
        {
            if (!byte.TryParse(line.Substring(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rec[i]))
                throw new FormatException($"Строка {lineNo}: неверные hex-символы.");
        }
        if (rec.Length != rec[0] + 5)
            throw new FormatException($"Строка {lineNo}: длина записи не совпадает.");
        // The checksum byte is chosen so that all bytes sum to 0 mod 256, e.g. 00 00 00 01 FF sums
        // to 0x100.
        if (rec.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
            throw new FormatException($"Строка {lineNo}: неверная контрольная сумма.");
        return rec;
    }
}
