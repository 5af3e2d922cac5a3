/*
 * Loads both kernel modules and resolves three consumers, then reads their private fields through
 * reflection. The checks prove the consumers share one device and one configuration instance, so
 * those bindings are singletons, and that the page receives the same IHardwareTasks that the
 * kernel hands out.
 */
using System.Reflection;
using MPUpdater.Core.Service.API;
using MPUpdater.Core.Service.Impl;
using MPUpdater.ViewModel;
using Ninject;
using Xunit;

namespace MPUpdater.Tests
{
    public class KernelTests
    {
        private static object Field(object owner, string name)
        {
            // The field name must match exactly; if no such private instance field exists,
            // GetField returns null and GetValue throws.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void BothModulesHandEveryConsumerTheOneDeviceAndConfiguration()
        {
            // Loaded as App.RegisterIoC loads them.
            IKernel kernel = new StandardKernel(new KernelModule(), new Core.KernelModule());

            var resolver = (UpdateResolverServiceImpl)kernel.Get<IUpdateResolverService>();
            var page = kernel.Get<UpdatePageVM>();
            var hardware = kernel.Get<IHardwareTasks>();

            Assert.Same(Field(resolver, "wnspDevice"), Field(page, "wnspDevice"));
            Assert.Same(Field(resolver, "config"), Field(page, "config"));
            Assert.Same(Field(resolver, "config"), Field(hardware, "config"));
            Assert.Same(kernel.Get<IConfiguration>(), Field(page, "config"));
            Assert.IsType<WnspDeviceImpl>(Field(page, "wnspDevice"));
            // Identity here shows that IHardwareTasks is bound as a singleton too.
            Assert.Same(hardware, Field(page, "hardwareTasks"));
        }
    }
}
