/*
 * Holds a connection's display name and the password typed into its login dialog, raising change
 * notification on the password.
 */
using Knx.Falcon.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TopologyCheckerUI.ViewModel;

class TunnelingLoginDialogViewModel : ObservableObject
{
    private readonly ConnectorParameters _parameters;

    public TunnelingLoginDialogViewModel(string displayName, ConnectorParameters parameters)
    {
        DisplayName = displayName;
        _parameters = parameters;
    }

    public string DisplayName { get; }

    private string? _password;
    /// <summary>
    /// PropertyChanged is raised only when the new string differs by value, so assigning the same
    /// text stays silent.
    /// </summary>
    public string? Password
    {
        get => _password;
        set
        {
            if (value != _password)
            {
                _password = value;
                OnPropertyChanged();
            }
        }
    }
}
