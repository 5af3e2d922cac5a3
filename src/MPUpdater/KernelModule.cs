/*
 * Ninject module for the program's services. OnLoad stores the kernel, which the Kernel property
 * returns, and binds IConfiguration to ConfigurationServiceImpl; OnUnload and
 * OnVerifyRequiredModules do nothing.
 */
using Ninject;
using Ninject.Infrastructure;
using Ninject.Modules;
using MPUpdater.Core.Service.API;
using MPUpdater.Service.Impl;


namespace MPUpdater
{
    public class KernelModule : INinjectModule, IHaveKernel
    {
        /// <summary>
        /// Null until OnLoad runs, so Kernel returns null before the module is loaded.
        /// </summary>
        IKernel kernel;
        public IKernel Kernel
        {
            get { return kernel; }
        }

        public string Name
        {
            get { return "MPUpdater"; }
        }

        public void OnLoad(IKernel kernel)
        {
            this.kernel = kernel;
            // One configuration for the whole program, so its settings and parsed data are shared.
            this.kernel.Bind<IConfiguration>().To<ConfigurationServiceImpl>().InSingletonScope();
        }

        public void OnUnload(IKernel kernel)
        {
        }

        public void OnVerifyRequiredModules()
        {

        }
    }
}
