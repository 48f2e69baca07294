// Stand-in for the KNX installation that the KNX Falcon SDK reaches: the interfaces, devices and
// coupler of one bus segment, read from the text file named by KNX_STANDIN_FILE (see README.md).
using System.Globalization;
using Knx.Falcon.KnxnetIp;

namespace Knx.Falcon;

internal sealed record InterfaceEntry(string Name, string? ControlEndpoint, IndividualAddress Address, KnxMediumType Medium,
    DomainAddress DomainAddress, bool RfMulti, bool Secure, ServiceFamily[] ServiceFamilies)
{
    public string Key => ControlEndpoint ?? Name;
}

internal sealed class Installation
{
    public List<InterfaceEntry> Interfaces { get; } = new();
    public HashSet<IndividualAddress> Devices { get; } = new();
    public IndividualAddress? Coupler { get; private set; }

    /// <summary>Reads the file afresh; without the variable or the file there is no interface.</summary>
    public static Installation Load()
    {
        var installation = new Installation();
        var path = Environment.GetEnvironmentVariable("KNX_STANDIN_FILE");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return installation;

        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
        {
            var fields = line.Split('|').Select(f => f.Trim()).ToArray();
            switch (fields[0].ToLowerInvariant())
            {
                case "usb":
                    installation.Interfaces.Add(ParseInterface(fields[1], null, fields[2..]));
                    break;
                case "ip":
                    installation.Interfaces.Add(ParseInterface(fields[1], fields[2], fields[3..]));
                    break;
                case "device":
                    installation.Devices.UnionWith(fields[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(IndividualAddress.Parse));
                    break;
                case "coupler":
                    installation.Coupler = IndividualAddress.Parse(fields[1]);
                    break;
                default:
                    throw new FormatException($"{path}: unknown line '{line}'");
            }
        }
        return installation;
    }

    /// <summary>address | medium | options, where the options are Tunneling, Secure, RfMulti and Domain=hex.</summary>
    private static InterfaceEntry ParseInterface(string name, string? controlEndpoint, string[] fields)
    {
        var options = fields.Length > 2 ? fields[2].Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
        var domain = options.FirstOrDefault(o => o.StartsWith("Domain=", StringComparison.OrdinalIgnoreCase));
        return new InterfaceEntry(name, controlEndpoint, IndividualAddress.Parse(fields[0]), Enum.Parse<KnxMediumType>(fields[1], true),
            domain is null ? DomainAddress.None : new DomainAddress(ulong.Parse(domain["Domain=".Length..], NumberStyles.HexNumber)),
            options.Contains("RfMulti", StringComparer.OrdinalIgnoreCase), options.Contains("Secure", StringComparer.OrdinalIgnoreCase),
            options.Contains("Tunneling", StringComparer.OrdinalIgnoreCase) ? [ServiceFamily.Tunneling] : []);
    }
}
