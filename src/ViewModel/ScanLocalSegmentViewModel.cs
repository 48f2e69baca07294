/*
 * Scans KNX individual addresses reachable through a chosen USB or IP tunnelling interface and
 * collects the ones that answer, for a WPF screen. On construction it starts discovering
 * interfaces. StartCommand then connects, describes the interface, and for each RF mode (or just
 * once) opens a network, walks every entry in Ranges and adds responders to FoundAddresses. On
 * twisted pair, responders are taken from raw received frames instead of from the scan results.
 * Running state, error text and progress are exposed as notifying properties, and each command's
 * enabled state is re-queried when the state it depends on changes. Without the component license,
 * a scan covers at most five addresses, keeps at most five results, and won't start while another
 * process of the same name runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Knx.Falcon;
using Knx.Falcon.Configuration;
using Knx.Falcon.Discovery;
using Knx.Falcon.KnxnetIp;
using Knx.Falcon.ManufacturerSdk;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TopologyCheckerUI.Properties;
using TopologyCheckerUI.Service;
using TopologyCheckerUI.Utilities;
using System.Threading.Tasks;

namespace TopologyCheckerUI.ViewModel;

class ScanLocalSegmentViewModel : ObservableObject
{
    public ObservableCollection<ConnectionViewModel> AvailableConnections { get; } = new();
    /// <summary>
    /// Starts with one range covering the whole 16-bit space, 0 to 65535. RemoveRangeCommand never
    /// lets the list drop below one entry.
    /// </summary>
    public ObservableCollection<AddressRangeViewModel> Ranges { get; } = new() { new AddressRangeViewModel((IndividualAddress)(ushort)0, (IndividualAddress)ushort.MaxValue) };
    public ObservableCollection<IndividualAddress> FoundAddresses { get; } = new();

    /// <summary>
    /// Wires every command to its CanExecute condition. The logger falls back to a no-op logger
    /// when the container has none.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope")]
    public ScanLocalSegmentViewModel(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _logger = _serviceProvider.GetService<ILogger<ScanLocalSegmentViewModel>>() ?? new NullLogger<ScanLocalSegmentViewModel>();
        RefreshConnectionsCommand = new AsyncRelayCommand(RefreshAvailableConnections);
        AddRangeCommand = new RelayCommand(AddRange, () => !IsScanRunning);
        RemoveRangeCommand = new RelayCommand<AddressRangeViewModel>(RemoveRange,
            _ => !IsScanRunning && Ranges.Count > 1);
        StartCommand = new AsyncRelayCommand(StartAsync, () =>
            SelectedConnection != null && Ranges.Any() && !IsScanRunning);
        // Stop only cancels the token that StartAsync received. The scan then ends through
        // StartAsync's OperationCanceledException handler and its finally block.
        StopCommand = new RelayCommand(() => StartCommand.Cancel(), () => IsScanRunning);
        ClearCommand = new RelayCommand(Clear, FoundAddresses.Any);
        SaveCommand = new RelayCommand<string>(Save, _ => FoundAddresses.Any());

        // Discovery is started without awaiting it, so the constructor returns at once and the
        // list fills as devices are found.
        _ = RefreshConnectionsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Rebuilds the interface list, USB devices first and then IP devices that support tunnelling
    /// version 1. The first one added becomes the selection, which also re-queries StartCommand.
    /// </summary>
    private async Task RefreshAvailableConnections()
    {
        AvailableConnections.Clear();
        SelectedConnection = null;

        // USB info reads run concurrently while IP discovery proceeds. They are awaited together
        // only at the end.
        var readInfoTasks = new List<Task>();

        var usbDevices = KnxBus.GetAttachedUsbDevices();
        foreach (UsbDeviceDiscoveryResult device in usbDevices)
        {
            UsbConnectorParameters usbParameters = UsbConnectorParameters.FromDiscovery(device);
            usbParameters.AutoReconnect = false;
            ConnectionViewModel connection = new(usbParameters, device.DisplayName);

            readInfoTasks.Add(connection.ReadInfoAsync());

            AvailableConnections.Add(connection);

            if (SelectedConnection == null)
                SelectedConnection = connection;
        }

        await foreach (var ip in KnxBus.DiscoverIpDevicesAsync().Where(i => i.Supports(ServiceFamily.Tunneling, 1)))
        {
            if (ip == null)
                continue;

            IpTunnelingConnectorParameters tunnelingParameters = IpTunnelingConnectorParameters.FromDiscovery(ip);
            tunnelingParameters.AutoReconnect = false;

            var display = $"{ip.FriendlyName} {ip.ControlEndpoint}";
            // IP entries carry the device's own individual address and get no ReadInfoAsync call.
            ConnectionViewModel connection = new(tunnelingParameters, display, ip.IndividualAddress);
            AvailableConnections.Add(connection);

            if (SelectedConnection == null)
                SelectedConnection = connection;
        }

        await Task.WhenAll(readInfoTasks);
    }

    private ConnectionViewModel? _selectedConnection;
    public ConnectionViewModel? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            // StartCommand is re-queried because its CanExecute needs a selected connection.
            if (!Equals(value, _selectedConnection))
            {
                _selectedConnection = value;
                OnPropertyChanged();
                StartCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public AsyncRelayCommand RefreshConnectionsCommand { get; }

    public RelayCommand AddRangeCommand { get; }
    /// <summary>
    /// Appends a range from just after the highest existing end up to 65535. For example, if the
    /// highest end is 4351, the new range is 4352 to 65535. If a range already ends at 65535, the
    /// new range is the single address 65535.
    /// </summary>
    private void AddRange()
    {
        ushort lastEnd = (ushort)Ranges.Max(r => r.EndAddress);
        if (lastEnd != ushort.MaxValue)
            lastEnd++;
        Ranges.Add(new((IndividualAddress)lastEnd, (IndividualAddress)ushort.MaxValue));
        RemoveRangeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-queries RemoveRangeCommand, whose CanExecute requires no running scan and more than one
    /// range.
    /// </summary>
    private void RemoveRange(AddressRangeViewModel? range)
    {
        if (range != null)
        {
            Ranges.Remove(range);
            RemoveRangeCommand.NotifyCanExecuteChanged();
        }
    }

    public RelayCommand<AddressRangeViewModel> RemoveRangeCommand { get; }

    /// <summary>
    /// Values 0, 1 and 2 select 700, 350 and 150 ms between sends. The default 3, or any other
    /// value, leaves the bus's own timing untouched.
    /// </summary>
    private int _scanSpeed = 3;
    public int ScanSpeed
    {
        get => _scanSpeed;
        set
        {
            if (value != _scanSpeed)
            {
                _scanSpeed = value;
                OnPropertyChanged();
            }
        }
    }

    public AsyncRelayCommand StartCommand { get; }
    /// <summary>
    /// The cancel token comes from StartCommand and is cancelled by StopCommand. Cancellation is
    /// swallowed, other exceptions become ErrorMessage, and the outer finally always resets
    /// IsScanRunning once it was set.
    /// </summary>
    private async Task StartAsync(CancellationToken cancel)
    {
        if (SelectedConnection == null || !Ranges.Any())
            return;

        bool licensed = Licensing.IsComponentLicensed("TOPOCHECK");

        // Unlicensed runs are refused while another process with the same name exists.
        if (!licensed)
        {
            if (AnyOtherInstanceRunning())
            {
                ErrorMessage = Resources.Demo_NoParallel;
                return;
            }
        }

        // Clears the previous run's display. FoundAddresses and OutboundSegmentCoupler are
        // deliberately kept.
        InterfaceInfo = null;
        LastCheckedIndividualAddress = null;
        ErrorMessage = null;
        IsScanRunning = true;

        try
        {
            // Secure tunnelling connections are rejected before connecting, and the message
            // reaches ErrorMessage through the general catch.
            if (SelectedConnection.ConnectorParameters is IpTunnelingConnectorParameters tp && tp.RequiresSecurity)
                throw new Exception(Resources.Error_SecureInterfaceNotYetSupported);

            // The bus is disposed asynchronously when the try block exits, whether it completes,
            // fails or is cancelled.
            await using var bus = new KnxBus(SelectedConnection.ConnectorParameters);

            _logger.LogInformation("Scanning on interface {0}", SelectedConnection);
            await bus.ConnectAsync(cancel);

            var config = bus.InterfaceConfiguration;
            // Builds the interface address, then appends ", DoA=…" when a domain address is set,
            // and ", RFMode=Multi" or ", RFMode=Ready" on RF media.
            var sb = new StringBuilder();
            sb.Append(config.IndividualAddress.ToString());
            if (config.DomainAddress != DomainAddress.None)
                sb.AppendFormat(", DoA={0}", config.DomainAddress);
            if (bus.InterfaceFeatures.MediumType == KnxMediumType.Rf)
                sb.AppendFormat(", RFMode={0}", config.IsRfMulti ? "Multi" : "Ready");
            InterfaceInfo = sb.ToString();
            _logger.LogInformation("Interface Info: {0}", InterfaceInfo);

            // With RF multi support, the whole range scan repeats once for each of three RF modes.
            // Otherwise a single null entry means the network is opened without options.
            var rfModes = bus.InterfaceFeatures.SupportsRfMulti ? new RfMode?[] { RfMode.Ready, RfMode.SlaveConfirmed, RfMode.MasterConfirmed } : new RfMode?[] { null };

            for (int rfModeIndex = 0; rfModeIndex < rfModes.Length; rfModeIndex++)
            {
                var rfMode = rfModes[rfModeIndex];

                // Each pass gets its own network object, which is disposed at the end of that
                // iteration.
                await using var network = rfMode.HasValue
                    ? await bus.GetNetworkAsync(new CommunicationOptions() { RfMode = rfMode }, cancel)
                    : await bus.GetNetworkAsync(cancel);

                network.DefaultHopCount = 0;

                var coupler = await network.FindOutboundSegmentCouplerAsync(cancel);

                if (coupler != null)
                {
                    OutboundSegmentCoupler = coupler;
                    _logger.LogInformation("Outbound Segment Coupler: {0}", OutboundSegmentCoupler);
                }

                // Speeds outside 0–2 skip SetMinTimeBetweenSend.
                switch (ScanSpeed)
                {
                    case 0: SetMinTimeBetweenSend(bus, TimeSpan.FromMilliseconds(700)); break;
                    case 1: SetMinTimeBetweenSend(bus, TimeSpan.FromMilliseconds(350)); break;
                    case 2: SetMinTimeBetweenSend(bus, TimeSpan.FromMilliseconds(150)); break;
                }

                // On twisted pair, the scan's own yields are ignored and results come only from
                // raw frames seen by the handler below.
                bool fillFromReceivedMessages = bus.InterfaceFeatures.MediumType == KnxMediumType.TwistedPair;
                if (fillFromReceivedMessages)
                {
                    bus.KnxMessageReceived += (_, args) =>
                    {
                        // Frames whose first byte is 0x2E update LastCheckedIndividualAddress, and
                        // frames starting with 0x29 add a found address. The offset is 2 plus the
                        // value of byte 1. For example, when byte 1 is 0 the offset is 2, the
                        // message must be exactly 10 bytes, and the address is read big-endian
                        // from bytes 6 and 7.
                        if (args.RawMessage.Length >= 10 && args.RawMessage.Span[0] == 0x2E)
                        {
                            var frameDataOffset = 2 + args.RawMessage.Span[1];
                            // Requires exactly 8 bytes from the offset on, with 0x80 as the last
                            // one.
                            if (args.RawMessage.Length == frameDataOffset + 8 && args.RawMessage.Span[frameDataOffset + 7] == 0x80)
                            {
                                var individualAddress = new IndividualAddress((ushort)((args.RawMessage.Span[frameDataOffset + 4] << 8) | args.RawMessage.Span[frameDataOffset + 5]));
                                if (Ranges.Any(r => r.Contains(individualAddress)))
                                {
                                    // Updates go through the WPF dispatcher so bound properties
                                    // and collections change on the UI thread. Addresses outside
                                    // every range are ignored.
                                    _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(() => LastCheckedIndividualAddress = individualAddress);
                                }
                            }
                        }
                        else if (args.RawMessage.Length >= 10 && args.RawMessage.Span[0] == 0x29)
                        {
                            var frameDataOffset = 2 + args.RawMessage.Span[1];
                            if (args.RawMessage.Length == frameDataOffset + 8 && args.RawMessage.Span[frameDataOffset + 7] == 0x81)
                            {
                                // Here the address comes from offset+2 and offset+3; for example,
                                // offset 2 reads bytes 4 and 5.
                                var individualAddress = new IndividualAddress((ushort)((args.RawMessage.Span[frameDataOffset + 2] << 8) | args.RawMessage.Span[frameDataOffset + 3]));
                                if (Ranges.Any(r => r.Contains(individualAddress)))
                                {
                                    _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                                    {
                                        // The five-result limit is checked when the dispatcher
                                        // runs the update, not when the frame arrives.
                                        if (licensed || FoundAddresses.Count < 5)
                                            AddFoundAddress(individualAddress);
                                    });
                                    return;
                                }
                            }
                        }
                    };
                }

                // total is the denominator for progress. When unlicensed it is capped at 5, the
                // same limit the range loop below enforces.
                int total = Ranges.Sum(r => r.Count);
                if (!licensed)
                {
                    total = Math.Min(5, total);
                }
                
                int scanned = 0;
                // Maps a pass's 0–100 into overall progress across RF modes. For example, with 3
                // modes, index 1 and 50 percent gives round(150 / 3) = 50.
                var progress = new Progress<int>(percent =>
                {
                    ProgressPercent = (int)Math.Round((100.0 * rfModeIndex + percent) / rfModes.Length);
                });

                // When unlicensed, a range that would push the scanned count past 5 has its
                // EndAddress shortened in place, and once 5 are reached later ranges are skipped.
                // For example, with scanned = 2 and start S, the new end is S + 5 − 2 − 1 = S + 2.
                foreach (var range in Ranges)
                {
                    if (!licensed)
                    {
                        if (scanned >= 5)
                        {
                            ErrorMessage = Resources.Demo_Limitation;
                            break;
                        }
                        if (scanned + range.Count > 5)
                        {
                            ErrorMessage = Resources.Demo_Limitation;
                            range.EndAddress = (IndividualAddress)(ushort)((ushort)range.StartAddress + 5 - scanned - 1);
                        }
                    }
                        
                    _logger.LogInformation("Scanning {0}", range);

                    // IsExecuting marks the active range and is cleared in finally, even if the
                    // scan throws or is cancelled.
                    range.IsExecuting = true;
                    try
                    {
                        // Gives this range its slice of the pass's 0–100 using integer division.
                        // For example, with total 512, scanned 256 and a range of 256, the slice
                        // is 50 to 100.
                        var gear = ProgressGear.Range(progress, (100 * scanned) / total, (100 * (scanned + range.Count)) / total);
                        await foreach (var individualAddress in network.ScanIndividualAddressRangeFastAsync(range.StartAddress, range.EndAddress, bus.InterfaceFeatures.MediumType, bus.InterfaceConfiguration.DomainAddress, false, gear, cancel))
                        {
                            // On other media, results come from the scan's yields, with the same
                            // five-result limit when unlicensed.
                            if (!fillFromReceivedMessages)
                            {
                                if (licensed || FoundAddresses.Count < 5)
                                    AddFoundAddress(individualAddress);
                            }
                        }

                        scanned += range.Count;
                    }
                    finally
                    {
                        range.IsExecuting = false;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scanning failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsScanRunning = false;
        }
    }

    /// <summary>
    /// Matches by process name, so any other running process with that name counts.
    /// </summary>
    private bool AnyOtherInstanceRunning()
    {
        var thisProc = System.Diagnostics.Process.GetCurrentProcess();
        return System.Diagnostics.Process.GetProcessesByName(thisProc.ProcessName).Any(p => p.Id != thisProc.Id);
    }

    private IndividualAddress? _lastCheckedIndividualAddress;
    public IndividualAddress? LastCheckedIndividualAddress
    {
        get => _lastCheckedIndividualAddress;
        private set
        {
            // Equals on the nullable struct treats null-to-null as no change, so no notification
            // is raised.
            if (!value.Equals(_lastCheckedIndividualAddress))
            {
                _lastCheckedIndividualAddress = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Skips duplicates, so an address reported both by a frame and by the scan is added once.
    /// Clear and Save are re-queried because both need a non-empty list.
    /// </summary>
    private void AddFoundAddress(IndividualAddress individualAddress)
    {
        if (!FoundAddresses.Contains(individualAddress))
        {
            _logger.LogInformation("Found {0}", individualAddress);
            FoundAddresses.Add(individualAddress);
            ClearCommand.NotifyCanExecuteChanged();
            SaveCommand.NotifyCanExecuteChanged();
        }
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (value != _errorMessage)
            {
                _errorMessage = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Takes the first non-public instance field of KnxBus whose type comes from the library's
    /// assembly and implements IAsyncDisposable. It then takes the first public void method on that
    /// field's value with a single TimeSpan parameter and invokes it with the value. If either
    /// lookup finds nothing, the call does nothing.
    /// </summary>
    private static void SetMinTimeBetweenSend(KnxBus bus, TimeSpan value)
    {
        var connectionField = typeof(KnxBus).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(fi => fi.FieldType.Assembly == typeof(IndividualAddress).Assembly && typeof(IAsyncDisposable).IsAssignableFrom(fi.FieldType));

        var connection = connectionField?.GetValue(bus);
        if (connection == null)
            return;

        var method = connection.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
             .FirstOrDefault(mi =>
                mi.ReturnType == typeof(void)
                && mi.GetParameters().Length == 1
                && mi.GetParameters()[0].ParameterType == typeof(TimeSpan));

        if (method == null)
            return;

        method.Invoke(connection, new object?[] { value });
    }

    public RelayCommand StopCommand { get; }
    public RelayCommand ClearCommand { get; }
    private void Clear()
    {
        FoundAddresses.Clear();
        ClearCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }
    public RelayCommand<string> SaveCommand { get; }
    /// <summary>
    /// With no file name given, the dialog service is asked for one; if no name results, nothing is
    /// written. Addresses are written sorted, one per line, replacing any existing file.
    /// </summary>
    private void Save(string? fileName)
    {
        if (fileName == null)
        {
            var dialogService = _serviceProvider.GetService<IDialogService>();
            if (dialogService != null)
                fileName = dialogService.ShowSaveFileDialog(Resources.Filter_TextFiles + "|*.txt", ".txt", null);
        }
        if (fileName != null)
        {
            var addressStrings = FoundAddresses.OrderBy(a => a).Select(a => a.ToString());
            File.WriteAllLines(fileName, addressStrings);
        }
    }

    private bool _isScanRunning;
    public bool IsScanRunning
    {
        get => _isScanRunning;
        set
        {
            // SetProperty returns true only on a real change, so Start and Stop are re-queried
            // only then.
            if (SetProperty(ref _isScanRunning, value))
            {
                StartCommand.NotifyCanExecuteChanged();
                StopCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private int _progressPercent;
    public int ProgressPercent
    {
        get => _progressPercent;
        private set => SetProperty(ref _progressPercent, value);
    }

    private string? _interfaceInfo;
    public string? InterfaceInfo
    {
        get => _interfaceInfo;
        set => SetProperty(ref _interfaceInfo, value);
    }

    private IndividualAddress? _outboundSegmentCoupler;
    /// <summary>
    /// Set only when a scan finds a coupler, so the last found value survives later runs that find
    /// none.
    /// </summary>
    public IndividualAddress? OutboundSegmentCoupler
    {
        get => _outboundSegmentCoupler;
        set => SetProperty(ref _outboundSegmentCoupler, value);
    }

    private readonly IServiceProvider _serviceProvider;
    private ILogger<ScanLocalSegmentViewModel> _logger;
}
