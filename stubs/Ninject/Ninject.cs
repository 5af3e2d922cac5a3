// Stand-in for the Ninject container (not served by NuGet here): only the members that
// MPUpdater calls, handing the work on to Microsoft.Extensions.DependencyInjection.
using System;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Modules;

namespace Ninject
{
    public interface IKernel
    {
        BindingSyntax<T> Bind<T>();
        T Get<T>();
    }

    /// <summary>
    /// One binding: a transient service descriptor until InSingletonScope makes it a singleton.
    /// </summary>
    public class BindingSyntax<T>
    {
        private readonly StandardKernel kernel;
        private int index = -1;

        internal BindingSyntax(StandardKernel kernel)
        {
            this.kernel = kernel;
        }

        public BindingSyntax<T> To<TImplementation>() where TImplementation : T
        {
            this.index = this.kernel.Add(new ServiceDescriptor(typeof(T), typeof(TImplementation), ServiceLifetime.Transient));
            return this;
        }

        public BindingSyntax<T> InSingletonScope()
        {
            ServiceDescriptor descriptor = this.kernel.Services[this.index];
            this.kernel.Services[this.index] = new ServiceDescriptor(descriptor.ServiceType, descriptor.ImplementationType, ServiceLifetime.Singleton);
            return this;
        }
    }

    public class StandardKernel : IKernel
    {
        internal readonly IServiceCollection Services = new ServiceCollection();
        private IServiceProvider provider;

        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (INinjectModule module in modules)
            {
                module.OnLoad(this);
            }
        }

        public BindingSyntax<T> Bind<T>()
        {
            return new BindingSyntax<T>(this);
        }

        internal int Add(ServiceDescriptor descriptor)
        {
            this.provider = null;
            this.Services.Add(descriptor);
            return this.Services.Count - 1;
        }

        /// <summary>
        /// A bound service comes from its binding; an unbound concrete type is created with its
        /// constructor's dependencies resolved, as a self-binding would.
        /// </summary>
        public T Get<T>()
        {
            if (this.provider == null)
            {
                this.provider = this.Services.BuildServiceProvider();
            }
            return ActivatorUtilities.GetServiceOrCreateInstance<T>(this.provider);
        }
    }
}

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        string Name { get; }
        void OnLoad(IKernel kernel);
        void OnUnload(IKernel kernel);
        void OnVerifyRequiredModules();
    }
}

namespace Ninject.Infrastructure
{
    public interface IHaveKernel
    {
        IKernel Kernel { get; }
    }
}
