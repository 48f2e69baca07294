/*
 * Sends each licence along two routes, parsing its bytes and reading TopologyChecker.lic from a
 * new temporary folder, and then checks that the component stays unlicensed.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TopologyCheckerUI.Properties;
using TopologyCheckerUI.Utilities;
using TopologyCheckerUI.ViewModel;

namespace TopologyCheckerUI.Tests;

/// <summary>Licence files that are not signed by the maker are refused, and the program stays in demo mode.</summary>
public class LicensingTests
{
    /// <summary>
    /// Two key=value lines with CRLF endings; the second case appends a SIGNATURE line whose value
    /// is not a valid signature.
    /// </summary>
    private const string Data = "COMPONENTS=TOPOCHECK\r\nMACHINEID=0123456789ABCDEF0123456789ABCDEF\r\n";

    [Theory]
    [InlineData(Data)]
    [InlineData(Data + "SIGNATURE=0A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E8F9\r\n")]
    public void UnsignedOrForgedLicenceIsRefused(string licence)
    {
        var error = Assert.Throws<NotLicensedException>(() => Licensing.LoadLicenseData(Encoding.ASCII.GetBytes(licence)));
        Assert.Equal(Resources.LicenseException_InvalidSignature, error.Message);

        // CreateTempSubdirectory gives a new folder on each run, so no licence file left by an
        // earlier run is read.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "TopologyChecker.lic"), licence);
        Assert.False(Licensing.InitFromDirectory(folder));
        Assert.False(Licensing.IsComponentLicensed(Licensing.TopologyCheckComponent));
        Assert.True(new MainWindowViewModel(new ServiceCollection().BuildServiceProvider()).IsDemoMode);
    }
}
