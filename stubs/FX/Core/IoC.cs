// Stands in for the FX framework's IoC class (outside code that cannot be had): a static front
// over a Castle Windsor container.
using System;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace FX.Core
{
    public static class IoC
    {
        private static IWindsorContainer container;
        private static readonly object sync = new object();

        /// <summary>The container; made on first use when Initialize was not called.</summary>
        public static IWindsorContainer Container
        {
            get
            {
                if (container == null)
                    lock (sync)
                        if (container == null) container = new WindsorContainer();
                return container;
            }
        }

        public static void Initialize(IWindsorContainer windsorContainer)
        {
            container = windsorContainer;
        }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        /// <summary>
        /// Resolves a service by type. A concrete class named by a stored type name and not
        /// registered is registered on first use (transient), so its dependencies are filled in.
        /// </summary>
        public static object Resolve(Type service)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            if (!Container.Kernel.HasComponent(service) && service.IsClass && !service.IsAbstract)
            {
                lock (sync)
                {
                    if (!Container.Kernel.HasComponent(service))
                        Container.Register(Component.For(service).LifestyleTransient());
                }
            }
            return Container.Resolve(service);
        }
    }
}
