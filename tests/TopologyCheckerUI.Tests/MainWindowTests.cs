/*
 * Checks that the English help file is copied beside the program and that the help command is then
 * enabled.
 */
using Microsoft.Extensions.DependencyInjection;
using TopologyCheckerUI.ViewModel;

namespace TopologyCheckerUI.Tests;

public class MainWindowTests
{
    [Fact]
    public void HelpIsOfferedWithTheShippedHelpFile()
    {
        var main = new MainWindowViewModel(new ServiceCollection().BuildServiceProvider());

        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "en", "TopologyChecker.chm")));
        Assert.True(main.HelpCommand.CanExecute(null));
    }
}
