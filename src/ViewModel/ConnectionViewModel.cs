/*
 * Wraps one KNX bus connection's connector parameters for display, with a name, an icon chosen by
 * connector type and an optional individual address. ReadInfoAsync opens a short link-layer
 * connection to read the interface's own address. Setting that address also raises a change notice
 * for DisplayName, so bound views refresh the label.
 */
using Knx.Falcon;
using Knx.Falcon.Configuration;
using Knx.Falcon.ManufacturerSdk;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TopologyCheckerUI.ViewModel
{
    internal class ConnectionViewModel : ObservableObject
    {
        private readonly string _name;
        private IndividualAddress? _individualAddress;

        public ConnectorParameters ConnectorParameters { get; }

        /// <summary>
        /// Shows only the name until an address is known, then the name followed by the address in
        /// parentheses.
        /// </summary>
        public string DisplayName => IndividualAddress is null ? _name : $"{_name} ({IndividualAddress})";

        public IndividualAddress? IndividualAddress
        {
            get => _individualAddress;
            set
            {
                // SetProperty returns true only when the value actually changed, so DisplayName is
                // re-announced only then.
                if (SetProperty(ref _individualAddress, value))
                {
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// Switch arms match in order, so the secure tunneling case must stay above the general
        /// tunneling case. Any other connector type gets no icon.
        /// </summary>
        public Uri? Icon => ConnectorParameters switch
        {
            UsbConnectorParameters => new Uri("pack://application:,,,/Images/UsbConnection.png"),
            IpTunnelingConnectorParameters { RequiresSecurity: true } => new Uri("pack://application:,,,/Images/SecureTunnelingConnection.png"),
            IpTunnelingConnectorParameters => new Uri("pack://application:,,,/Images/TunnelingConnection.png"),
            _ => null
        };

        public ConnectionViewModel(ConnectorParameters connectorParameters, string name, IndividualAddress? individualAddress = null)
        {
            _name = name;
            _individualAddress = individualAddress;
            ConnectorParameters = connectorParameters;
        }

        public async Task ReadInfoAsync()
        {
            try
            {
                // The bus is disposed when the block ends, so the connection lasts only as long as
                // the address read.
                await using (var bus = new KnxBus(ConnectorParameters))
                {
                    await bus.ConnectAsync(ConnectorMode.LinkLayer, CancellationToken.None);
                    // Any failure while connecting leaves IndividualAddress unchanged, because the
                    // catch below absorbs it.
                    IndividualAddress = bus.InterfaceConfiguration.IndividualAddress;
                }
            }
            catch (Exception)
            {
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
