/*
 * A bindable range of individual addresses whose Count follows edits to either end; IsExecuting is
 * a plain notifying flag that is set from outside.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Knx.Falcon;

namespace TopologyCheckerUI.ViewModel;

/// <summary>
/// A range of individual addresses to scan, both ends included.
/// </summary>
class AddressRangeViewModel : ObservableObject
{
    private IndividualAddress _startAddress;
    private IndividualAddress _endAddress;
    private bool _isExecuting;

    public AddressRangeViewModel(IndividualAddress startAddress, IndividualAddress endAddress)
    {
        _startAddress = startAddress;
        _endAddress = endAddress;
    }

    public IndividualAddress StartAddress
    {
        get => _startAddress;
        set
        {
            // Count depends on both ends, so a real change also notifies Count; SetProperty
            // returns false for an equal value, and then nothing is raised.
            if (SetProperty(ref _startAddress, value))
                OnPropertyChanged(nameof(Count));
        }
    }

    public IndividualAddress EndAddress
    {
        get => _endAddress;
        set
        {
            if (SetProperty(ref _endAddress, value))
                OnPropertyChanged(nameof(Count));
        }
    }

    /// <summary>
    /// Works on the raw 16-bit values, so 1.1.3 - 1.1.5 gives 0x1105 - 0x1103 + 1 = 3; an end one
    /// below the start gives 0, and a lower end gives a negative count.
    /// </summary>
    public int Count => (ushort)EndAddress - (ushort)StartAddress + 1;

    public bool IsExecuting
    {
        get => _isExecuting;
        set => SetProperty(ref _isExecuting, value);
    }

    /// <summary>
    /// Both ends are included; with the end before the start no address matches.
    /// </summary>
    public bool Contains(IndividualAddress address) => address.CompareTo(StartAddress) >= 0 && address.CompareTo(EndAddress) <= 0;

    public override string ToString() => $"{StartAddress} - {EndAddress}";
}
