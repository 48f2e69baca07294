// Stand-in for the bus access of the KNX Falcon SDK (manufacturer edition): it connects to the
// interfaces of the simulated installation (Installation.cs) and scans its segment.
using System.Runtime.CompilerServices;
using Knx.Falcon.Configuration;
using Knx.Falcon.Discovery;

namespace Knx.Falcon.ManufacturerSdk;

public sealed class KnxBus : IAsyncDisposable
{
    private readonly ConnectorParameters _parameters;
    private Connection? _connection;

    public KnxBus(ConnectorParameters parameters) => _parameters = parameters;

    public event EventHandler<KnxMessageReceivedEventArgs>? KnxMessageReceived;

    public InterfaceConfiguration InterfaceConfiguration => Connected.Configuration;

    public InterfaceFeatures InterfaceFeatures => Connected.Features;

    private Connection Connected => _connection ?? throw new InvalidOperationException("The bus is not connected.");

    public static IEnumerable<UsbDeviceDiscoveryResult> GetAttachedUsbDevices() =>
        Installation.Load().Interfaces.Where(i => i.ControlEndpoint is null).Select(i => new UsbDeviceDiscoveryResult(i.Name)).ToList();

    public static async IAsyncEnumerable<IpDeviceDiscoveryResult> DiscoverIpDevicesAsync()
    {
        foreach (var i in Installation.Load().Interfaces.Where(i => i.ControlEndpoint is not null))
        {
            await Task.Yield();
            yield return new IpDeviceDiscoveryResult(i.Name, i.ControlEndpoint!, i.Address, i.Secure, i.ServiceFamilies);
        }
    }

    public Task ConnectAsync(CancellationToken cancel) => ConnectAsync(ConnectorMode.LinkLayer, cancel);

    /// <summary>
    /// Connecting in this stub only looks the parameters' key up in the installation file and opens
    /// nothing, unlike the SDK, which opens a link to the USB or KNXnet/IP interface.
    /// </summary>
    public Task ConnectAsync(ConnectorMode mode, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var installation = Installation.Load();
        var entry = installation.Interfaces.FirstOrDefault(i => i.Key == _parameters.Key)
            ?? throw new InvalidOperationException($"The interface {_parameters.Key} is not connected.");
        _connection = new Connection(installation, new InterfaceConfiguration(entry.Address, entry.DomainAddress, entry.RfMulti),
            new InterfaceFeatures(entry.Medium, entry.RfMulti));
        return Task.CompletedTask;
    }

    public Task<KnxNetwork> GetNetworkAsync(CancellationToken cancel) => GetNetworkAsync(new CommunicationOptions(), cancel);

    public Task<KnxNetwork> GetNetworkAsync(CommunicationOptions options, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        // The options, including the RF mode, are ignored in this stub, so every RF mode sees the
        // same devices; the SDK applies them to the network it opens.
        return Task.FromResult(new KnxNetwork(this, Connected));
    }

    internal void OnMessageReceived(byte[] cemiFrame) => KnxMessageReceived?.Invoke(this, new KnxMessageReceivedEventArgs(cemiFrame));

    public async ValueTask DisposeAsync()
    {
        if (_connection != null)
            await _connection.DisposeAsync();
        _connection = null;
    }
}

/// <summary>The open link to the interface; it paces what is sent.</summary>
internal sealed class Connection(Installation installation, InterfaceConfiguration configuration, InterfaceFeatures features) : IAsyncDisposable
{
    public Installation Installation { get; } = installation;
    public InterfaceConfiguration Configuration { get; } = configuration;
    public InterfaceFeatures Features { get; } = features;
    public TimeSpan MinTimeBetweenSend { get; private set; }

    public void SetMinTimeBetweenSend(TimeSpan value) => MinTimeBetweenSend = value;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public sealed class KnxNetwork : IAsyncDisposable
{
    private readonly KnxBus _bus;
    private readonly Connection _connection;

    internal KnxNetwork(KnxBus bus, Connection connection)
    {
        _bus = bus;
        _connection = connection;
    }

    public int DefaultHopCount { get; set; } = 6;

    public Task<IndividualAddress?> FindOutboundSegmentCouplerAsync(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        return Task.FromResult(_connection.Installation.Coupler);
    }

    /// <summary>
    /// Sends a T_Connect to each address from start to end, and yields those that a device answers.
    /// The interface confirms each request (L_Data.con) and passes on each answer (L_Data.ind).
    /// </summary>
    public async IAsyncEnumerable<IndividualAddress> ScanIndividualAddressRangeFastAsync(IndividualAddress start, IndividualAddress end,
        KnxMediumType mediumType, DomainAddress domainAddress, bool extendedFrames, IProgress<int>? progress,
        [EnumeratorCancellation] CancellationToken cancel)
    {
        // This stub ignores the medium, domain address and extended-frames arguments and answers
        // from the file's device list, while the SDK sends real connect requests on the bus and
        // waits for devices to answer.
        var own = _connection.Configuration.IndividualAddress;
        int count = (ushort)end - (ushort)start + 1;
        for (int i = 0; i < count; i++)
        {
            await Task.Delay(_connection.MinTimeBetweenSend, cancel);
            var address = (IndividualAddress)(ushort)((ushort)start + i);
            _bus.OnMessageReceived(Frame(0x2E, own, address, DefaultHopCount, 0x80));
            bool present = _connection.Installation.Devices.Contains(address);
            if (present)
                _bus.OnMessageReceived(Frame(0x29, address, own, 6, 0x81));
            progress?.Report((i + 1) * 100 / count);
            if (present)
                yield return address;
        }
    }

    /// <summary>A cEMI frame without additional info, carrying a one-byte TPDU (the TPCI).</summary>
    private static byte[] Frame(byte messageCode, IndividualAddress source, IndividualAddress destination, int hopCount, byte tpci)
    {
        ushort src = (ushort)source, dst = (ushort)destination;
        return [messageCode, 0x00, 0xBC, (byte)((hopCount & 7) << 4), (byte)(src >> 8), (byte)src, (byte)(dst >> 8), (byte)dst, 0x00, tpci];
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
