/*
 * Tests the update resolver as the Ninject kernel builds it, from device lookup to unzipping
 * update packages. The constructor builds a fresh kernel and resets the application settings, and
 * Dispose resets them again, so counters such as the allowed OS-update requests start from their
 * defaults in every test. Resolve sends a DeviceInfo whose vendor id and serial number never
 * change, so only the product id and the two versions steer the answer.
 */
using System;
using System.Linq;
using System.Text;
using MPUpdater.Core.Service.API;
using MPUpdater.Properties;
using Ninject;
using Xunit;

// The settings and the WMI stand-in's device file are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MPUpdater.Tests
{
    public class UpdateResolverTests : IDisposable
    {
        private readonly IConfiguration config;
        private readonly IUpdateResolverService resolver;

        public UpdateResolverTests()
        {
            IKernel kernel = new StandardKernel(new KernelModule(), new Core.KernelModule());
            this.config = kernel.Get<IConfiguration>();
            // The reset runs before the resolver is fetched, so nothing the previous test consumed
            // carries into this one.
            this.config.ResetAppSettings();
            this.resolver = kernel.Get<IUpdateResolverService>();
        }

        public void Dispose()
        {
            this.config.ResetAppSettings();
        }

        private UpdateInfo Resolve(int productId, string version, string osVersion)
        {
            // Only productId, version and osVersion vary between calls; vendor 0x1234 and serial
            // "00012345" are the same for every call.
            return this.resolver.GetUpdateInfo(new DeviceInfo { VendorId = 0x1234, ProductId = productId, SerialNumber = "00012345", Version = version, OsVersion = osVersion });
        }

        [Fact]
        public void OsUpdateComesBeforeApplicationUpdate()
        {
            // OS 2.0.0 is below 2.1.0, so the OS update is reported first, even though application
            // 1.4.0 is also behind 1.5.0.
            UpdateInfo os = this.Resolve(0x0200, "1.4.0", "2.0.0");
            Assert.Equal(UpdateInfoType.UpdateOsAvailable, os.Info);
            Assert.Equal("MP200 payment terminal", os.DeviceName);
            Assert.Equal("2.1.0", os.Version);

            // With the OS at 2.1.0, the same application 1.4.0 is now offered application 1.5.0.
            UpdateInfo app = this.Resolve(0x0200, "1.4.0", "2.1.0");
            Assert.Equal(UpdateInfoType.UpdateAppAvailable, app.Info);
            Assert.Equal("1.5.0", app.Version);

            // Product 0x0210 already at 1.5.0 needs nothing, and product 0x0300 is not recognised
            // at all.
            Assert.Equal(UpdateInfoType.AppUpToDate, this.Resolve(0x0210, "1.5.0", "2.1.0").Info);
            Assert.Equal(UpdateInfoType.UnknownDevice, this.Resolve(0x0300, "1.5.0", "2.1.0").Info);
        }

        [Fact]
        public void OsUpdateIsOfferedOnlyAsOftenAsAllowed()
        {
            // Each OS offer uses up one allowed request, so this loop takes the whole allowance.
            for (int i = Settings.Default.OsUpdateAllowedRequestCount; i > 0; i--)
            {
                Assert.Equal(UpdateInfoType.UpdateOsAvailable, this.Resolve(0x0200, "1.4.0", "2.0.0").Info);
            }

            // Once the allowance is spent, CanOsUpdate turns false and the same outdated device
            // falls through to the application update.
            Assert.False(this.config.CanOsUpdate());
            Assert.Equal(UpdateInfoType.UpdateAppAvailable, this.Resolve(0x0200, "1.4.0", "2.0.0").Info);
        }

        [Fact]
        public void UnzipListsOsInspAndParamFileLast()
        {
            using (var app = (UpdateFileItems)this.resolver.UnzipFromBytes(Resources.APP_UPDATE_CASTLES_MP200))
            using (var os = (UpdateFileItems)this.resolver.UnzipFromBytes(Resources.OS_UPDATE_CASTLES_MP200))
            {
                string[] appNames = app.Items.Select(x => x.Name).ToArray();
                // Skip(Length - 2) keeps the last two names, so the order of the list is what is
                // checked here.
                Assert.Equal(new[] { "os_insp.dat", "param.dat.update" }, appNames.Skip(appNames.Length - 2));
                Assert.Equal("os_insp.dat", os.Items.Last().Name);
                // Every listed item is extracted to a real file on disk before the using blocks
                // dispose the lists.
                Assert.All(app.Items.Concat(os.Items), x => Assert.True(System.IO.File.Exists(x.FileName)));
            }
        }

        [Fact]
        public void BytesThatAreNoZipAreDataError()
        {
            // ASCII text is not a zip archive, so the resolver reports a DataError reason instead
            // of returning items.
            var ex = Assert.Throws<UpdateResolverException>(() => this.resolver.UnzipFromBytes(Encoding.ASCII.GetBytes("these bytes are not a zip archive")));
            Assert.Equal(UpdateResolverErrorReason.DataError, ex.Reason);
        }
    }
}
