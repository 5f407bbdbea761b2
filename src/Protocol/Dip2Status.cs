namespace Dip2Tool.Protocol;

/// <summary>
/// The 25 data bytes of a status reply: addresses, loop states and values, and the settings that
/// the write command stores.
/// </summary>
public sealed class Dip2Status
{
    public byte Address { get; set; }
    public byte Address2 { get; set; }
    public bool Busy1 { get; set; }
    public bool Busy2 { get; set; }
    public ushort Live1 { get; set; }
    public ushort Middle1 { get; set; }
    public ushort Live2 { get; set; }
    public ushort Middle2 { get; set; }

    public byte Sensitivity { get; set; }
    public byte Threshold { get; set; }
    public byte SetStartTune { get; set; }
    public byte DelOn { get; set; }
    public byte DelOff { get; set; }
    public byte FlagWork { get; set; }

    public byte Sensitivity2 { get; set; }
    public byte Threshold2 { get; set; }
    public byte SetStartTune2 { get; set; }
    public byte DelOn2 { get; set; }
    public byte DelOff2 { get; set; }
    public byte FlagFilt2 { get; set; }
    public byte FlagFilt3 { get; set; }
}
