/*
 * Backs the main window by combining licensing state, update information and help-file lookup into
 * bindable properties and one command. The two child view models are created on first access and
 * share the injected service provider. Setting UpdateInfo drives the three update flags, and the
 * licensing check decides demo mode. The help command opens the help file's index.
 */
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TopologyCheckerUI.Utilities;

namespace TopologyCheckerUI.ViewModel
{
    internal class MainWindowViewModel : ObservableObject
    {
        private readonly IServiceProvider _serviceProvider;

        private ScanLocalSegmentViewModel? _scanLocalSegment;
        private InfoPanelViewModel? _infoPanel;

        private UpdateInfo? _updateInfo;

        private bool _isDemoMode;

        private IRelayCommand? _helpCommand;
        /// <summary>
        /// The help file is looked up once. A UI culture starting with "de" picks the "de" folder;
        /// any other culture falls back to "en". If the file is missing the value is null, which
        /// keeps HelpCommand disabled.
        /// </summary>
        private readonly Lazy<string?> _helpFile =
            new(() =>
            {
                var shortLanguageCode = CultureInfo.CurrentUICulture.Name.StartsWith("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";
                var helpFileName = Path.Combine(AppContext.BaseDirectory, shortLanguageCode, "TopologyChecker.chm");
                return File.Exists(helpFileName) ? helpFileName : null;
            });

        public MainWindowViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            _isDemoMode = !Licensing.IsComponentLicensed("TOPOCHECK");
            // The license-change handler is attached only when starting in demo mode, so a
            // licensed start never re-checks the license.
            if (_isDemoMode)
            {
                Licensing.LicenseChanged += (_, _) =>
                {
                    _isDemoMode = !Licensing.IsComponentLicensed("TOPOCHECK");
                    OnPropertyChanged(nameof(IsDemoMode));
                };
            }
        }

        public UpdateInfo? UpdateInfo
        {
            get { return _updateInfo; }
            set
            {
                // Dependent flags are raised only when SetProperty reports an actual change.
                if (SetProperty(ref _updateInfo, value))
                {
                    OnPropertyChanged(nameof(IsUpdateAvailable));
                    OnPropertyChanged(nameof(IsUpdateReleaseNotesAvailable));
                    OnPropertyChanged(nameof(IsUpdateDownloadAvailable));
                }
            }
        }

        public ScanLocalSegmentViewModel ScanLocalSegment => _scanLocalSegment ??= new ScanLocalSegmentViewModel(_serviceProvider);

        public InfoPanelViewModel InfoPanel => _infoPanel ??= new InfoPanelViewModel(_serviceProvider);

        public bool IsUpdateAvailable => _updateInfo != null;

        public bool IsUpdateReleaseNotesAvailable => _updateInfo != null && !string.IsNullOrEmpty(_updateInfo.ReleaseNotesUrl);

        public bool IsUpdateDownloadAvailable => _updateInfo != null && !string.IsNullOrEmpty(_updateInfo.Url);

        public bool IsDemoMode => _isDemoMode;

        /// <summary>
        /// Uses the first machine id; First() throws if the sequence is empty.
        /// </summary>
        public string MachineID => Licensing.MachineIds.First();

        public IRelayCommand HelpCommand => _helpCommand ??= new RelayCommand(ShowHelp, () => _helpFile.Value != null);
        private void ShowHelp()
        {
            if (_helpFile.Value != null)
                Help.ShowHelpIndex(null, _helpFile.Value);
        }
    }
}
