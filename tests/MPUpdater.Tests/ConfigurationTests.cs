/*
 * Checks what ConfigurationServiceImpl reads from the application's configuration, the known
 * terminals with their driver file and the supported languages, and that the generated Resources
 * texts follow the calling thread's CurrentUICulture. Each test builds its own
 * ConfigurationServiceImpl, and the culture test puts the thread's culture back when it ends.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MPUpdater.Core.Service.API;
using MPUpdater.Properties;
using MPUpdater.Service.Impl;
using Xunit;

namespace MPUpdater.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void KnownDevicesComeFromAppConfigWithTheirDriverExtracted()
        {
            // ToArray fixes the order GetKnownDevices yields, so devices[0] is the 0x0200 entry
            // and devices[1] the 0x0210 entry in the checks below.
            KnownDevice[] devices = new ConfigurationServiceImpl().GetKnownDevices().ToArray();

            Assert.Equal(new[] { 0x0200, 0x0210 }, devices.Select(x => x.ProductId));
            Assert.Equal(SupportedOS.All, devices[0].SupportedOS);
            Assert.Equal(SupportedOS.Win10, devices[1].SupportedOS);
            Assert.All(devices, x =>
            {
                Assert.Equal(0x1234, x.VendorId);
                Assert.Equal(DriverType.InfFile, x.Driver.DriverType);
                Assert.Equal("terminal.inf", Path.GetFileName(x.Driver.Path));
                // Reading the file proves the driver path points at a file that exists on disk,
                // not only at a name.
                Assert.StartsWith("; placeholder driver", File.ReadAllText(x.Driver.Path));
            });
        }

        [Fact]
        public void SupportedLanguagesAreCzechEnglishAndDutch()
        {
            var languages = new ConfigurationServiceImpl().GetSupportedLanguages();

            // Both sequences are compared in order, so each culture code is paired with its flag
            // by position: cs with flag_cz, en with flag_gb, nl with flag_nl.
            Assert.Equal(new[] { "cs", "en", "nl" }, languages.Select(x => x.CultureCode));
            Assert.Equal(new[] { "flag_cz", "flag_gb", "flag_nl" }, languages.Select(x => x.IconResource));
        }

        [Fact]
        public void UiTextsReadInTheCurrentUiCulture()
        {
            // CurrentUICulture belongs to this thread, and the finally block restores it, so later
            // tests on the same thread see the culture they started with.
            CultureInfo original = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("cs");
                Assert.Equal("Nahrávání souboru {0} z {1}...", Resources.Update_Progress);
                // Entries that only the neutral resources hold fall back to them.
                Assert.NotNull(Resources.AppConfig);

                // A specific culture, nl-NL, still finds the Dutch text, because resource lookup
                // falls back from the specific culture to its neutral parent.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("nl-NL");
                Assert.Equal("Bestand {0} van {1} wordt geladen...", Resources.Update_Progress);

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                Assert.Equal("Uploading file {0} of {1}...", Resources.Update_Progress);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = original;
            }
        }
    }
}
