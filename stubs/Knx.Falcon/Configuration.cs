// Stand-in for the connector parameters and discovery results of the KNX Falcon SDK: only what TopologyCheckerUI uses.
using Knx.Falcon.Discovery;
using Knx.Falcon.KnxnetIp;

namespace Knx.Falcon.Configuration
{
    public abstract class ConnectorParameters
    {
        /// <summary>The name (USB) or control endpoint (KNXnet/IP) by which the installation file lists the interface.</summary>
        internal string Key { get; }

        private protected ConnectorParameters(string key) => Key = key;

        public bool AutoReconnect { get; set; } = true;
    }

    public sealed class UsbConnectorParameters : ConnectorParameters
    {
        private UsbConnectorParameters(string key) : base(key) { }

        public static UsbConnectorParameters FromDiscovery(UsbDeviceDiscoveryResult device) => new(device.DisplayName);
    }

    public sealed class IpTunnelingConnectorParameters : ConnectorParameters
    {
        private IpTunnelingConnectorParameters(string key) : base(key) { }

        public bool RequiresSecurity { get; private init; }

        public static IpTunnelingConnectorParameters FromDiscovery(IpDeviceDiscoveryResult device) =>
            new(device.ControlEndpoint) { RequiresSecurity = device.RequiresSecurity };
    }

    public sealed record InterfaceConfiguration(IndividualAddress IndividualAddress, DomainAddress DomainAddress, bool IsRfMulti);

    public sealed record InterfaceFeatures(KnxMediumType MediumType, bool SupportsRfMulti);
}

namespace Knx.Falcon.Discovery
{
    public sealed record UsbDeviceDiscoveryResult(string DisplayName);

    public sealed record IpDeviceDiscoveryResult(string FriendlyName, string ControlEndpoint, IndividualAddress IndividualAddress, bool RequiresSecurity, IReadOnlyCollection<ServiceFamily> ServiceFamilies)
    {
        /// <summary>The installation file names the families an interface offers, each in version 1.</summary>
        public bool Supports(ServiceFamily family, int version) => version == 1 && ServiceFamilies.Contains(family);
    }
}

namespace Knx.Falcon.KnxnetIp
{
    public enum ServiceFamily { Tunneling }
}
