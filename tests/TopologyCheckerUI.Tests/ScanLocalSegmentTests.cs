/*
 * Drives the scan part of the main window against installation files. Each test writes the
 * installation as text, points KNX_STANDIN_FILE at it and builds a MainWindowViewModel, then waits
 * until the connection list has loaded. The tests then run commands and check found addresses,
 * messages, range edits and the log that LogCollector records.
 */
using Knx.Falcon;
using Knx.Falcon.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TopologyCheckerUI.Properties;
using TopologyCheckerUI.ViewModel;

namespace TopologyCheckerUI.Tests;

/// <summary>The jobs of the scan part, on installation files of the KNX stand-in, unlicensed.</summary>
public class ScanLocalSegmentTests
{
    /// <summary>
    /// UriParser.Register throws for a scheme that is already registered, hence the check first.
    /// </summary>
    static ScanLocalSegmentTests()
    {
        // WPF registers the pack scheme that the connection icons use; the tests run without WPF.
        if (!UriParser.IsKnownScheme("pack"))
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
    }

    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test starts with an empty
    /// collector.
    /// </summary>
    private readonly LogCollector _log = new();

    /// <summary>Writes the installation, then builds the scan part as the main window does and waits for its connections.</summary>
    private async Task<ScanLocalSegmentViewModel> OpenAsync(params string[] installation)
    {
        // Installation reads the file again at each discovery and connect, so the file has to stay
        // in place until the test ends.
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, installation);
        // The variable is process-wide and each test replaces it, so two of these tests must not
        // overlap; xUnit runs the tests of one class one after another.
        Environment.SetEnvironmentVariable("KNX_STANDIN_FILE", file);
        // Only the logger is registered, so the scan's log messages end up in _log.
        var services = new ServiceCollection().AddSingleton<ILogger<ScanLocalSegmentViewModel>>(_log).BuildServiceProvider();
        var scan = new MainWindowViewModel(services).ScanLocalSegment;
        // Awaits the refresh that construction has already started, so AvailableConnections is
        // filled before a test reads it.
        await scan.RefreshConnectionsCommand.ExecutionTask!;
        return scan;
    }

    private static IndividualAddress A(string text) => IndividualAddress.Parse(text);

    [Fact]
    public async Task ListsUsbFirstAndOnlyTunnelingInterfaces()
    {
        // The Router line has no Tunneling option, so its discovery result lists no service family
        // and it is left out; the USB line is last in the file but expected first.
        var scan = await OpenAsync(
            "ip | Router | 127.0.0.1:3672 | 1.1.250 | Ip |",
            "ip | Secure IF | 127.0.0.1:3671 | 1.1.254 | Ip | Tunneling Secure",
            "ip | Plain IF | 127.0.0.1:3673 | 1.1.253 | Ip | Tunneling",
            "usb | USB IF | 1.1.255 | PowerLine");

        // USB names show the address only, while IP names add the control endpoint; the first
        // entry is preselected.
        Assert.Equal(new[] { "USB IF (1.1.255)", "Secure IF 127.0.0.1:3671 (1.1.254)", "Plain IF 127.0.0.1:3673 (1.1.253)" },
            scan.AvailableConnections.Select(c => c.DisplayName));
        Assert.Same(scan.AvailableConnections[0], scan.SelectedConnection);
        // The icon follows the kind of connection and, for tunneling, whether the interface
        // requires security.
        Assert.Equal(new[] { "UsbConnection.png", "SecureTunnelingConnection.png", "TunnelingConnection.png" },
            scan.AvailableConnections.Select(c => Path.GetFileName(c.Icon!.AbsolutePath)));
    }

    [Fact]
    public async Task RefusesSecureInterface()
    {
        var scan = await OpenAsync("ip | Secure IF | 127.0.0.1:3671 | 1.1.254 | Ip | Tunneling Secure", "device | 1.1.1");

        // Awaiting ExecuteAsync waits for the whole run, including the handling of its failure.
        await scan.StartCommand.ExecuteAsync(null);

        Assert.Equal(Resources.Error_SecureInterfaceNotYetSupported, scan.ErrorMessage);
        Assert.Empty(scan.FoundAddresses);
        Assert.False(scan.IsScanRunning);
    }

    [Fact]
    public async Task DemoScanStopsAfterFiveAddressesThenSavesAndClears()
    {
        // Worked case: range 0 scans 1.1.3, 1.1.4 and 1.1.5 and finds 1.1.4; range 1 then scans
        // 1.1.1 and 1.1.2 and finds 1.1.2; after these five addresses the demo stops, so 1.1.9 is
        // never reached.
        var scan = await OpenAsync("usb | USB IF | 1.1.255 | PowerLine", "device | 1.1.4 1.1.2 1.1.9", "coupler | 1.1.0");
        scan.Ranges[0].StartAddress = A("1.1.3");
        scan.Ranges[0].EndAddress = A("1.1.5");
        // The new range is placed after the highest end; the test then overwrites both of its
        // ends.
        scan.AddRangeCommand.Execute(null);
        scan.Ranges[1].StartAddress = A("1.1.1");
        scan.Ranges[1].EndAddress = A("1.1.20");

        await scan.StartCommand.ExecuteAsync(null);

        Assert.Equal(new[] { A("1.1.4"), A("1.1.2") }, scan.FoundAddresses);
        Assert.Equal(Resources.Demo_Limitation, scan.ErrorMessage);
        // The cut range is shortened to the last address scanned, so its end shows where the demo
        // stopped.
        Assert.Equal(A("1.1.2"), scan.Ranges[1].EndAddress);
        // For a twisted-pair or powerline interface the info is the address alone; RF interfaces
        // add the domain and the mode, as the RF test shows.
        Assert.Equal("1.1.255", scan.InterfaceInfo);
        Assert.Equal(A("1.1.0"), scan.OutboundSegmentCoupler);
        Assert.False(scan.IsScanRunning);

        var file = Path.GetTempFileName();
        scan.SaveCommand.Execute(file);
        // The file lists the addresses in sorted order, although 1.1.4 was found first.
        Assert.Equal(new[] { "1.1.2", "1.1.4" }, File.ReadAllLines(file));

        scan.ClearCommand.Execute(null);
        Assert.Empty(scan.FoundAddresses);
        // With nothing found there is nothing to save, so Save is disabled.
        Assert.False(scan.SaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task StopEndsSlowedScanWithoutError()
    {
        var scan = await OpenAsync("usb | USB IF | 1.1.255 | PowerLine", "device | 1.1.1 1.1.2 1.1.3 1.1.4 1.1.5");
        scan.Ranges[0].StartAddress = A("1.1.1");
        scan.Ranges[0].EndAddress = A("1.1.5");
        // ScanSpeed 0 slows the scan so that Stop can arrive between the first find and the fifth
        // address; every address is a device, so 1 to 4 finds show that the run was cut short.
        scan.ScanSpeed = 0;

        var running = scan.StartCommand.ExecuteAsync(null);
        // Polls, because the first find is the only sign that the scan is under way; the test
        // token ends the wait if the test run is cancelled.
        while (scan.FoundAddresses.Count == 0)
            await Task.Delay(20, TestContext.Current.CancellationToken);
        Assert.True(scan.StopCommand.CanExecute(null));
        scan.StopCommand.Execute(null);
        await running;

        Assert.InRange(scan.FoundAddresses.Count, 1, 4);
        // A stop is not a failure: no message is set, and Start can run again.
        Assert.Null(scan.ErrorMessage);
        Assert.False(scan.IsScanRunning);
        Assert.True(scan.StartCommand.CanExecute(null));
    }

    [Fact]
    public async Task RfMultiInterfaceIsScannedInThreeModes()
    {
        var scan = await OpenAsync("usb | RF Stick | 1.1.200 | Rf | Domain=00FA12345678 RfMulti", "device | 1.1.2");
        scan.Ranges[0].StartAddress = A("1.1.1");
        scan.Ranges[0].EndAddress = A("1.1.3");

        // An RfMulti interface scans the range once per RF mode, so the log line built from the
        // range's ToString appears three times, yet the single device is listed only once.
        await scan.StartCommand.ExecuteAsync(null);

        // DoA shows the domain address as the twelve hex digits of DomainAddress.ToString.
        Assert.Equal("1.1.200, DoA=00FA12345678, RFMode=Multi", scan.InterfaceInfo);
        Assert.Equal(3, _log.Messages.Count(m => m == "Scanning 1.1.1 - 1.1.3"));
        Assert.Equal(new[] { A("1.1.2") }, scan.FoundAddresses);
        Assert.Null(scan.ErrorMessage);
    }

    [Fact]
    public async Task RangesAreAddedAfterTheHighestEndAndTheLastOneStays()
    {
        // An empty installation file gives no interface at all.
        var scan = await OpenAsync();
        // The last remaining range cannot be removed.
        Assert.False(scan.RemoveRangeCommand.CanExecute(scan.Ranges[0]));

        scan.Ranges[0].EndAddress = A("1.1.255");
        scan.AddRangeCommand.Execute(null);
        // The new range starts one past the highest end: 1.1.255 is 0x11FF, plus one is 0x1200,
        // which prints as 1.2.0; it runs to the top address, 15.15.255 (0xFFFF).
        Assert.Equal(A("1.2.0"), scan.Ranges[1].StartAddress);
        Assert.Equal(A("15.15.255"), scan.Ranges[1].EndAddress);

        scan.AddRangeCommand.Execute(null);
        // When the highest end is already 15.15.255 there is nothing after it, so the new range
        // starts at 15.15.255 itself instead of wrapping around.
        Assert.Equal(A("15.15.255"), scan.Ranges[2].StartAddress);

        Assert.True(scan.RemoveRangeCommand.CanExecute(scan.Ranges[0]));
        var first = scan.Ranges[0];
        scan.RemoveRangeCommand.Execute(first);
        Assert.DoesNotContain(first, scan.Ranges);
        // With no interface in the file there is no connection, so Start stays disabled.
        Assert.Null(scan.SelectedConnection);
        Assert.False(scan.StartCommand.CanExecute(null));
    }

    /// <summary>
    /// Keeps the formatted text of every entry at every level, so tests can count exact messages.
    /// </summary>
    private sealed class LogCollector : ILogger<ScanLocalSegmentViewModel>
    {
        public List<string> Messages { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The lock guards against log calls arriving from more than one thread at once.
            lock (Messages)
                Messages.Add(formatter(state, exception));
        }
    }
}
