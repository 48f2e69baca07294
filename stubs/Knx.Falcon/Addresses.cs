// Stand-in for the addresses and enumerations of the KNX Falcon SDK: only what TopologyCheckerUI uses.
using System.ComponentModel;
using System.Globalization;

namespace Knx.Falcon;

/// <summary>An individual address, area.line.device, in 16 bits.</summary>
[TypeConverter(typeof(IndividualAddressConverter))]
public readonly record struct IndividualAddress : IComparable<IndividualAddress>
{
    private readonly ushort _value;

    public IndividualAddress(ushort value) => _value = value;

    public static explicit operator ushort(IndividualAddress address) => address._value;

    public static explicit operator IndividualAddress(ushort value) => new(value);

    public int CompareTo(IndividualAddress other) => _value.CompareTo(other._value);

    public override string ToString() => $"{_value >> 12}.{(_value >> 8) & 0xF}.{_value & 0xFF}";

    public static IndividualAddress Parse(string text)
    {
        var parts = text.Trim().Split('.').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        if (parts.Length != 3 || parts[0] is < 0 or > 15 || parts[1] is < 0 or > 15 || parts[2] is < 0 or > 255)
            throw new FormatException($"'{text}' is not an individual address (area.line.device).");
        return new((ushort)(parts[0] << 12 | parts[1] << 8 | parts[2]));
    }
}

/// <summary>Lets a view edit an individual address as text.</summary>
public sealed class IndividualAddressConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);

    public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => IndividualAddress.Parse((string)value);
}

/// <summary>The domain address of an RF or powerline segment.</summary>
public readonly record struct DomainAddress
{
    private readonly ulong _value;

    internal DomainAddress(ulong value) => _value = value;

    public static DomainAddress None => default;

    public override string ToString() => _value.ToString("X12");
}

public enum KnxMediumType { TwistedPair, PowerLine, Rf, Ip }

public enum RfMode { Ready, SlaveConfirmed, MasterConfirmed }

public enum ConnectorMode { LinkLayer }

public sealed class CommunicationOptions
{
    public RfMode? RfMode { get; set; }
}

public sealed class KnxMessageReceivedEventArgs(ReadOnlyMemory<byte> rawMessage) : EventArgs
{
    /// <summary>The received cEMI frame.</summary>
    public ReadOnlyMemory<byte> RawMessage { get; } = rawMessage;
}
