namespace Dip2Tool.Boot;

/// <summary>
/// An MCU that the BSR2 bootloader reports by id in its Identify reply.
/// </summary>
public sealed class McuProfile
{
    public static readonly McuProfile Atmega328P = new(1, "ATmega328P", 128, 0x7000);

    public byte Id { get; }
    public string Name { get; }
    public int PageSize { get; }
    /// <summary>End of the application area; the bootloader lies above it.</summary>
    public uint AppEnd { get; }

    private McuProfile(byte id, string name, int pageSize, uint appEnd)
    {
        Id = id;
        Name = name;
        PageSize = pageSize;
        AppEnd = appEnd;
    }

    /// <summary>Null for an unknown id.</summary>
    public static McuProfile? ById(byte mcuId) => mcuId == Atmega328P.Id ? Atmega328P : null;
}
