using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using TopologyCheckerUI.Service;
using TopologyCheckerUI.Utilities;
using TopologyCheckerUI.View;
using TopologyCheckerUI.ViewModel;

namespace TopologyCheckerUI;

public partial class App : Application
{
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        // The licence file lies in the program folder, where InfoPanelViewModel installs it; else the dongle is asked.
        if (!Licensing.InitFromDirectory(AppContext.BaseDirectory))
            Licensing.InitFromWibuKey();

        // Without an owner the dialogs belong to the main window.
        var services = new ServiceCollection()
            .AddSingleton<IDialogService>(_ => new DialogService(null!))
            .BuildServiceProvider();

        var viewModel = new MainWindowViewModel(services);
        new MainWindow { DataContext = viewModel }.Show();

        viewModel.UpdateInfo = await CheckForUpdates.LookForUpdatesAsync();
    }
}
