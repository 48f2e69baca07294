/*
 * Decides which program components this machine may use, from either a signed license file or a
 * hardware key, and keeps the result in one static dictionary. InitFromFile and InitFromDirectory
 * hand file bytes to LoadLicenseData. That method parses KEY=VALUE lines, verifies the signature
 * with the embedded certificate's public key, then checks the MACHINEID entry against MachineIds
 * and an optional EXPIRES date. InitFromWibuKey builds the same kind of dictionary from the key's
 * flags. Each successful load replaces the stored data and raises LicenseChanged, while GetData
 * and IsComponentLicensed only read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TopologyCheckerUI.Utilities
{
    public static class Licensing
    {
        /// <summary>
        /// Null until a load succeeds, and a failed load keeps whatever was stored before. Keys
        /// compare case-insensitively for both sources.
        /// </summary>
        private static Dictionary<string, string> _licenseData;

        /// <summary>
        /// Raised with a null sender after each successful load from either source.
        /// </summary>
        public static event EventHandler LicenseChanged;

        public const string TopologyCheckComponent = "TOPOCHECK";

        public static bool InitFromDirectory(string path)
        {
            // Only the top level is searched. The first file that loads wins and the rest are
            // ignored. A missing directory throws rather than returning false.
            foreach (string file in Directory.GetFiles(path, "*.lic", SearchOption.TopDirectoryOnly))
            {
                if (InitFromFile(file))
                    return true;
            }
            return false;
        }

        public static bool InitFromFile(string path)
        {
            if (File.Exists(path))
            {
                // Only NotLicensedException and IOException become false. Other exceptions from
                // parsing, such as a repeated key or bad hex in the signature, reach the caller.
                try
                {
                    _licenseData = LoadLicenseData(File.ReadAllBytes(path));
                    if (LicenseChanged != null)
                        LicenseChanged(null, EventArgs.Empty);
                    return true;
                }
                catch (NotLicensedException)
                {
                    return false;
                }
                catch (IOException)
                {
                    return false;
                }
            }
            return false;
        }

        public static Dictionary<string, string> LoadLicenseData(byte[] licFileContent)
        {
            return LoadLicenseData(licFileContent, MachineIds);
        }

        /// <summary>
        /// Liest die Lizenzdaten aus dem angegebenen Dateiinhalt
        /// </summary>
        /// <param name="licFileContent">Inhalt der lic-Datei</param>
        /// <param name="machineIds">Kennungen dieses Rechners</param>
        /// <returns>Lizenzdaten als Hashtabelle</returns>
        public static Dictionary<string, string> LoadLicenseData(byte[] licFileContent, IEnumerable<string> machineIds)
        {
            // Lines before the SIGNATURE line must be KEY=VALUE with exactly one '='. Other lines
            // are skipped, and a repeated key makes Add throw. For example, COMPONENTS=A B gives
            // key COMPONENTS and value A B.
            var licenseData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string signature = null;
            using (var reader = new StreamReader(new MemoryStream(licFileContent), System.Text.Encoding.ASCII))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("SIGNATURE="))
                    {
                        signature = line.Substring("SIGNATURE=".Length).Trim();
                        // Parsing stops here, and later lines are ignored.
                        break;
                    }
                    var parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        licenseData.Add(parts[0].Trim(), parts[1].Trim());
                    }
                }
            }
            if (string.IsNullOrEmpty(signature))
                throw new NotLicensedException(Properties.Resources.LicenseException_InvalidSignature);

            // The signed bytes are everything before the last 'S' byte. Hex digits contain no 'S',
            // so when the signature line comes last this cuts right at the start of SIGNATURE=,
            // keeping the preceding line break in the signed data.
            int signatureIndex = Array.LastIndexOf(licFileContent, (byte)'S');
            Array.Resize(ref licFileContent, signatureIndex);

            // Two hex characters make one byte, so a 256-character text gives 128 bytes and an odd
            // trailing character is dropped. The array is then reversed, so the bytes handed to
            // VerifyData run from the last hex pair to the first.
            var signatureBytes = new byte[signature.Length / 2];
            for (var i = 0; i < signature.Length / 2; i++)
            {
                signatureBytes[i] = Convert.ToByte(signature.Substring(2 * i, 2), 16);
            }
            Array.Reverse(signatureBytes);

            // The certificate's issuer and subject must equal fixed strings before its RSA key is
            // used for the check below.
            using (var certificate = new X509Certificate2(Certificate))
            {
                if (!certificate.Issuer.Equals("CN=lorvinor.de/CA") || !certificate.Subject.Equals("CN=lorvinor.de"))
                    throw new NotLicensedException(Properties.Resources.LicenseException_InvalidSignature);

                using (var csp = certificate.GetRSAPublicKey())
                {
                    // Checks the trimmed bytes with PKCS#1 v1.5 padding and an MD5 digest, so any
                    // change to the signed lines fails here.
                    if (!csp.VerifyData(licFileContent, signatureBytes, HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1))
                        throw new NotLicensedException(Properties.Resources.LicenseException_InvalidSignature);
                }
            }

            // The indexer requires a MACHINEID entry and throws KeyNotFoundException without one.
            // Contains reads MachineIds lazily, stops at the first equal id and compares
            // case-sensitively.
            string machineId = licenseData["MACHINEID"];
            if (!machineIds.Contains(machineId))
            {
                 throw new NotLicensedException(Properties.Resources.LicenseException_NotForThisMachine);
            }

            string expires;
            if (licenseData.TryGetValue("EXPIRES", out expires))
            {
                // EXPIRES must be yyyy-MM-dd or ParseExact throws. The license fails only once
                // today is past that day, so the day itself still counts.
                if (DateTime.Today > DateTime.ParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture))
                    throw new NotLicensedException(Properties.Resources.LicenseException_Expired);
            }

            return licenseData;
        }

        public static string GetData(string key)
        {
            // Returns null when nothing is loaded or the key is absent.
            if (_licenseData == null)
                return null;
            string value;
            if (!_licenseData.TryGetValue(key, out value))
                return null;
            return value;
        }

        public static bool IsComponentLicensed(string component)
        {
            string components = GetData("COMPONENTS");
            if (components == null)
                return false;
            // COMPONENTS is split on single spaces and matched case-insensitively, so A TOPOCHECK
            // B licenses topocheck.
            return components.Split(' ').Any(a => a.Equals(component, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Yields candidate ids lazily in a fixed order. First comes the raw CPU serial on Linux,
        /// then one hashed id per physical Ethernet interface, then a hashed id from hardware data
        /// on Windows or from the machine name elsewhere. Hashed ids are 16 PBKDF2-SHA1 bytes after
        /// 10 iterations, written as 32 uppercase hex characters without dashes.
        /// </summary>
        public static IEnumerable<string> MachineIds
        {
            get
            {
                if (OperatingSystem.IsLinux())
                {
                    var serial = GetMachineSerialLinux();
                    if (serial != null)
                        yield return serial;
                }

                foreach (var id in GetNetworkInterfaceIds())
                    yield return id;

                var wmiId = OperatingSystem.IsWindows() ? GetWmiId() : Environment.MachineName;
                if (wmiId != null)
                {
                    // The salt here is fixed, so this id depends only on wmiId.
                    var salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    yield return BitConverter.ToString(
                        new Rfc2898DeriveBytes(wmiId, salt, 10, HashAlgorithmName.SHA1).GetBytes(16)).Replace("-", "");
                }
            }
        }

        [SupportedOSPlatform("Linux")]
        private static string GetMachineSerialLinux()
        {
            // Takes lines of the form name : value with exactly one colon, and returns the first
            // value named Serial, or null when there is none.
            return File.ReadAllLines("/proc/cpuinfo")
                       .Select(l => l.Split(':'))
                       .Where(t => t.Length == 2)
                       .ToLookup(t => t[0].Trim(), t => t[1].Trim())["Serial"].FirstOrDefault();
        }

        private static IEnumerable<string> GetNetworkInterfaceIds()
        {
            // Only Ethernet adapters whose description does not contain virtual or loopback, in
            // any letter case, take part.
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                                                                                                   !i.Description.ToLowerInvariant().Contains("virtual") &&
                                                                                                   !i.Description.ToLowerInvariant().Contains("loopback")))
            {
                // The MAC text is the password. The interface Id supplies the 16-byte salt and
                // must parse as a GUID, or Guid.Parse throws. The same adapter therefore always
                // yields the same id.
                string macAddress = networkInterface.GetPhysicalAddress().ToString();

                var guidString = Guid.Parse(networkInterface.Id);
                var salt = guidString.ToByteArray();

                yield return BitConverter.ToString(
                    new Rfc2898DeriveBytes(macAddress, salt, 10, HashAlgorithmName.SHA1).GetBytes(16)).Replace("-", "");
            }
        }

        [SupportedOSPlatform("Windows")]
        private static string GetWmiId()
        {
            // Starts with the machine name and appends the first result of each hardware query. A
            // null property appends nothing.
            var serialBuilder = new StringBuilder(Environment.MachineName);
            // An exception from any query ends the collection but keeps what was appended so far,
            // so the id then differs from one built when every query succeeds.
            try
            {
                // Processor Id
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                {
                    foreach (ManagementObject queryObject in searcher.Get())
                    {
                        serialBuilder.Append((string)queryObject["ProcessorId"]);
                        break;
                    }
                }

                // Baseboard Serial
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_baseboard"))
                {
                    foreach (ManagementObject queryObject in searcher.Get())
                    {
                        serialBuilder.Append((string)queryObject["SerialNumber"]);
                        serialBuilder.Append((string)queryObject["Product"]);
                        break;
                    }
                }

                // BIOS Serial
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BIOS"))
                {
                    foreach (ManagementObject queryObject in searcher.Get())
                    {
                        serialBuilder.Append((string)queryObject["SerialNumber"]);
                        break;
                    }
                }

                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject queryObject in searcher.Get())
                    {
                        serialBuilder.Append((string)queryObject["SerialNumber"]);
                        break;
                    }
                }
            }
            catch
            {
            }
            if (serialBuilder.Length > 0)
                return serialBuilder.ToString();
            return null;
        }

        public static bool InitFromWibuKey()
        {
            // Same replace-and-notify step as InitFromFile. No exception handling is needed, since
            // LoadFromWibuKey reports failure as null.
            var licenseData = LoadFromWibuKey();
            if (licenseData != null)
            {
                _licenseData = licenseData;
                if (LicenseChanged != null)
                    LicenseChanged(null, EventArgs.Empty);
                return true;
            }
            return false;
        }

        public static Dictionary<string, string> LoadFromWibuKey()
        {
            if (!OperatingSystem.IsWindows())
                return null;

            // The DLL for the process's bitness must be in the system folder. Without it the key
            // is not queried at all.
            var dllPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                       Environment.Is64BitProcess ? "wkwin64.dll" : "wkwin32.dll");
            if (!File.Exists(dllPath))
                return null;

            var licenseData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var wibuKeyApi = new WibuKey.API();
            try
            {
                // These access parameters are passed to WkbAccess, and lFirmCode and lUserCode are
                // reused for WkbOpen.
                WibuKey.WKBACCESS wkbAccess = new WibuKey.WKBACCESS
                {
                    flCtrl = 0u,
                    bVersionHigh = 2,
                    lFirmCode = 2329,
                    lUserCode = 24100,
                    flStdCtrl = 256u,
                    pszAppName = "Recorder",
                    idNetuser = 65535
                };

                uint ulOptionCode = 1;
                WibuKey.HWKBSYSTEM hWkbSystem = wibuKeyApi.WkbAccess(ulOptionCode, wkbAccess);
                try
                {
                    // The nested finally blocks release the handles in reverse order of
                    // acquisition. Any exception, including one from WkbAccess itself, is turned
                    // into null by the outer catch.
                    WibuKey.HWKBENTRY hWkbEntry = wibuKeyApi.WkbOpen(hWkbSystem, 256u, null, wkbAccess.lFirmCode, wkbAccess.lUserCode);
                    try
                    {
                        WibuKey.WKBBOXENTRY wkbBoxEntry;
                        wibuKeyApi.WkbQueryEntry(hWkbEntry, out wkbBoxEntry);

                        //[Bit-Nr. 12, 13, 14] als (WKBCONTENTSMASK = WKBCONTENTSLOGIN) : Überprüfung, ob der Schutz Login-Rechte vergibt.

                        if ((wkbBoxEntry.flCtrl & 0x7000) == 0x2000) //Schutz: Mit Login-Rechte 
                        {
                            List<string> components = new List<string>();
                            // Bit 0x10 of ulDataHigh is the only flag mapped, and it grants
                            // TopologyCheckComponent. COMPONENTS is written only when at least one
                            // component was granted.
                            if ((wkbBoxEntry.ulDataHigh & 0x10) != 0)
                                components.Add(TopologyCheckComponent);

                            if (components.Any())
                                licenseData.Add("COMPONENTS", string.Join(" ", components));
                        }
                    }
                    finally
                    {
                        wibuKeyApi.WkbClose(hWkbEntry);
                    }
                }
                finally
                {
                    wibuKeyApi.WkbRelease(hWkbSystem);
                }
            }
            catch (Exception)
            {
                return null;
            }

            // An empty dictionary is reported as null, so a key without a recognised component
            // counts as no license.
            if (licenseData.Any())
                return licenseData;
            return null;
        }

        /// <summary>
        /// Certificate bytes loaded by LoadLicenseData, whose RSA public key verifies license
        /// signatures.
        /// </summary>
        private static readonly byte[] Certificate =
        {
            0x30, 0x82, 0x01, 0xF7, 0x30, 0x82, 0x01, 0x64, 0xA0, 0x03, 0x02, 0x01, 0x02, 0x02, 0x10, 0x0B,
            0xDE, 0x62, 0xF8, 0x20, 0xAF, 0x38, 0x96, 0x40, 0x92, 0x71, 0x08, 0xC7, 0x3C, 0xF4, 0x4B, 0x30,
            0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1D, 0x05, 0x00, 0x30, 0x18, 0x31, 0x16, 0x30, 0x14,
            0x06, 0x03, 0x55, 0x04, 0x03, 0x13, 0x0D, 0x69, 0x74, 0x2D, 0x67, 0x6D, 0x62, 0x68, 0x2E, 0x64,
            0x65, 0x2F, 0x43, 0x41, 0x30, 0x1E, 0x17, 0x0D, 0x30, 0x34, 0x30, 0x35, 0x31, 0x31, 0x30, 0x37,
            0x31, 0x30, 0x32, 0x39, 0x5A, 0x17, 0x0D, 0x33, 0x39, 0x31, 0x32, 0x33, 0x31, 0x32, 0x33, 0x35,
            0x39, 0x35, 0x39, 0x5A, 0x30, 0x15, 0x31, 0x13, 0x30, 0x11, 0x06, 0x03, 0x55, 0x04, 0x03, 0x13,
            0x0A, 0x69, 0x74, 0x2D, 0x67, 0x6d, 0x62, 0x68, 0x2E, 0x64, 0x65, 0x30, 0x81, 0x9F, 0x30, 0x0D,
            0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00, 0x03, 0x81, 0x8D,
            0x00, 0x30, 0x81, 0x89, 0x02, 0x81, 0x81, 0x00, 0xAE, 0xEB, 0xE1, 0x94, 0x30, 0xFF, 0xB4, 0x67,
            0x68, 0x86, 0x49, 0x06, 0xFF, 0x57, 0x8B, 0x1B, 0x96, 0x65, 0xE7, 0x92, 0x94, 0xF3, 0x85, 0xD3,
            0x70, 0xC7, 0x09, 0x93, 0xAD, 0xF8, 0x94, 0x8E, 0x8F, 0xE7, 0x78, 0x49, 0x2C, 0xBA, 0xEE, 0x28,
            0xC0, 0xC1, 0x6B, 0xE2, 0x4C, 0xBE, 0xF2, 0x61, 0x6A, 0x4E, 0xA7, 0x25, 0xA1, 0xE4, 0x3E, 0x72,
            0x19, 0xDF, 0x93, 0xB2, 0x95, 0xB8, 0x86, 0x7B, 0x16, 0x26, 0x91, 0xA6, 0x4C, 0x14, 0xAE, 0x12,
            0x2C, 0xFB, 0x6A, 0x9C, 0x84, 0x99, 0x52, 0x6C, 0x33, 0xC7, 0x49, 0x23, 0x0A, 0xAD, 0x71, 0xDE,
            0x38, 0xE2, 0xA0, 0x28, 0x0C, 0xCE, 0x4C, 0xCB, 0xDC, 0x31, 0x25, 0x92, 0x65, 0xFB, 0x1B, 0x85,
            0x8D, 0x1F, 0x1E, 0x63, 0xF3, 0x00, 0x2C, 0xF5, 0x80, 0x2F, 0x4D, 0x20, 0x80, 0x51, 0x82, 0xF9,
            0x03, 0x0A, 0xD4, 0x6C, 0xB3, 0x96, 0x33, 0x43, 0x02, 0x03, 0x01, 0x00, 0x01, 0xA3, 0x4D, 0x30,
            0x4B, 0x30, 0x49, 0x06, 0x03, 0x55, 0x1D, 0x01, 0x04, 0x42, 0x30, 0x40, 0x80, 0x10, 0x68, 0x4E,
            0x4C, 0xE5, 0xBA, 0xCC, 0x84, 0xB2, 0x80, 0x1C, 0x8B, 0xA4, 0xC6, 0x24, 0xEA, 0x19, 0xA1, 0x1A,
            0x30, 0x18, 0x31, 0x16, 0x30, 0x14, 0x06, 0x03, 0x55, 0x04, 0x03, 0x13, 0x0D, 0x69, 0x74, 0x2D,
            0x67, 0x6D, 0x62, 0x68, 0x2E, 0x64, 0x65, 0x2F, 0x43, 0x41, 0x82, 0x10, 0x51, 0x4B, 0x66, 0x31,
            0x47, 0x0A, 0xA9, 0x9E, 0x4B, 0x15, 0x65, 0x12, 0x68, 0x89, 0xF9, 0xBE, 0x30, 0x09, 0x06, 0x05,
            0x2B, 0x0E, 0x03, 0x02, 0x1D, 0x05, 0x00, 0x03, 0x81, 0x81, 0x00, 0x93, 0x96, 0xB1, 0x5C, 0xA9,
            0x38, 0x26, 0x7E, 0xB5, 0xAF, 0x9C, 0x49, 0x26, 0x21, 0xC7, 0x83, 0x98, 0xDF, 0x04, 0x0C, 0x28,
            0x6A, 0xE5, 0x37, 0x57, 0x2F, 0xD8, 0x78, 0x4E, 0x62, 0x94, 0x97, 0xE3, 0xD3, 0x1C, 0xE1, 0x84,
            0x83, 0x35, 0xA9, 0xCC, 0x4B, 0x26, 0xD1, 0xC6, 0xE4, 0xCD, 0xE1, 0xDD, 0x8C, 0x57, 0xC7, 0x98,
            0x41, 0x70, 0x1D, 0x96, 0xB2, 0x44, 0x83, 0x5F, 0xD1, 0x65, 0x09, 0x49, 0x10, 0x4F, 0x19, 0x8D,
            0xA5, 0xF0, 0x8E, 0xEE, 0x41, 0xD3, 0xBA, 0x8F, 0xE5, 0x04, 0xD4, 0xA0, 0xF8, 0x59, 0xD1, 0x91,
            0xB2, 0xB4, 0x1D, 0xCA, 0x4D, 0x6F, 0x0C, 0x80, 0x6E, 0x72, 0xD8, 0xCE, 0x5A, 0x8F, 0x24, 0xBC,
            0xED, 0xF6, 0x7B, 0x97, 0xB3, 0x3A, 0x17, 0x5D, 0xC4, 0x98, 0x53, 0xC4, 0xEC, 0x0A, 0x22, 0xB2,
            0x1A, 0xD7, 0xF7, 0x7A, 0x40, 0x58, 0x95, 0x3C, 0x63, 0x31, 0xAE
        };
    }

    /// <summary>
    /// LoadLicenseData throws this with a resource message when a file's signature, machine id or
    /// expiry date is rejected, and InitFromFile turns it into false.
    /// </summary>
    [SerializableAttribute]
    public class NotLicensedException : Exception
    {
        public NotLicensedException()
            : base()
        { }

        public NotLicensedException(string message)
            : base(message)
        { }
    }
}
