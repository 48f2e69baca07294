using log4net;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using TopologyCheckerUI.Service;
using TopologyCheckerUI.Utilities;


namespace TopologyCheckerUI.ViewModel
{
    public class InfoPanelViewModel : ObservableObject
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(InfoPanelViewModel));
        private readonly IServiceProvider _serviceProvider;
        private IRelayCommand? _installLicenseCommand;

        public InfoPanelViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // Re-raises License so bindings re-read the licensed or not-licensed text whenever the
            // licensing state changes.
            Licensing.LicenseChanged += (_, _) => OnPropertyChanged(nameof(License));
        }

        public string VersionString => string.Format(Properties.Resources.Info_Version, Assembly.GetExecutingAssembly().GetName().Version);

        public string CopyrightString => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

        public string License => Licensing.IsComponentLicensed("TOPOCHECK") ? Properties.Resources.Info_Licensed : Properties.Resources.Info_NotLicensed;

        /// <summary>
        /// First() throws InvalidOperationException if MachineIds is empty.
        /// </summary>
        public string MachineID => Licensing.MachineIds.First();

        /// <summary>
        /// Created on first access and then reused, so bindings always get the same command
        /// instance.
        /// </summary>
        public IRelayCommand InstallLicenseCommand => _installLicenseCommand ??= new RelayCommand<string>(InstallLicense);

        private void InstallLicense(string? fileName)
        {
            // A null parameter means no file was supplied, so the user is asked to pick a .lic
            // file.
            if (fileName is null)
            {
                fileName = _serviceProvider.GetService<IDialogService>()?.ShowOpenFileDialog($"{Properties.Resources.Filter_LicenseFiles}|*.lic", "*.lic");
            }
            // Nothing happens if no dialog service is registered or the dialog yields no file
            // name.
            if (fileName is not null)
            {
                try
                {
                    Licensing.LoadLicenseData(File.ReadAllBytes(fileName));
                }
                catch (NotLicensedException ex)
                {
                    // Only NotLicensedException is shown to the user. Other exceptions, such as
                    // unreadable files, propagate to the caller.
                    _serviceProvider.GetService<IDialogService>()?.ShowMessageBox(ex.Message, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                }
                string targetFile = Path.Combine(AppContext.BaseDirectory, "TopologyChecker.lic");
                // Skips the copy when the chosen file already is the target, which avoids copying
                // a file onto itself. Otherwise any existing target is overwritten.
                if (fileName != targetFile)
                {
                    File.Copy(fileName, targetFile, true);
                }
                Licensing.InitFromFile(targetFile);
            }
        }
    }
}
