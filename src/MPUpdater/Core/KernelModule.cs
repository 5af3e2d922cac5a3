/*
 * Registers the core hardware, device, port and update-resolver services with a Ninject kernel
 * when the module loads. Each is bound as a singleton, so every request for an interface gets one
 * shared instance. OnLoad keeps the kernel it receives and exposes it through Kernel; unloading
 * and verification do nothing.
 */
using Ninject;
using Ninject.Infrastructure;
using Ninject.Modules;
using MPUpdater.Core.Service.Impl;
using MPUpdater.Core.Service.API;


namespace MPUpdater.Core
{
    public class KernelModule : INinjectModule, IHaveKernel
    {
        /// <summary>
        /// Null until OnLoad runs.
        /// </summary>
        IKernel kernel;
        public IKernel Kernel
        {
            get { return kernel; }
        }

        public string Name
        {
            get { return "MPUpdater.Core"; }
        }

        public void OnLoad(IKernel kernel)
        {
            this.kernel = kernel;
            this.kernel.Bind<IHardwareTasks>().To<HardwareTasksImpl>().InSingletonScope();
            this.kernel.Bind<IWnspDevice>().To<WnspDeviceImpl>().InSingletonScope();
            this.kernel.Bind<IDevicePort>().To<DeviceComPortImpl>().InSingletonScope();
            this.kernel.Bind<IUpdateResolverService>().To<UpdateResolverServiceImpl>().InSingletonScope();
        }

        public void OnUnload(IKernel kernel)
        {
        }

        public void OnVerifyRequiredModules()
        {

        }
    }
}
