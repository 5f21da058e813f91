/*
 * Stand-in for the commerce platform (host): its service locator, [ServiceConfiguration]
 * registration and initialization engine, built on Microsoft.Extensions.DependencyInjection.
 * The engine registers every [ServiceConfiguration] class of the given assemblies, then runs each
 * [InitializableModule]'s ConfigureContainer and Initialize in [ModuleDependency] order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Singleton }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; }
    }

    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }

        public static void SetLocator(IServiceLocator locator) => Current = locator;
    }

    public class ServiceProviderLocator : IServiceLocator
    {
        private readonly IServiceProvider _provider;

        public ServiceProviderLocator(IServiceProvider provider) => _provider = provider;

        /// <summary>
        /// In this stub, a type that was never registered makes GetRequiredService throw
        /// InvalidOperationException. The platform's locator throws ActivationException instead.
        /// </summary>
        public T GetInstance<T>() => _provider.GetRequiredService<T>();
    }
}

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies) => Dependencies = dependencies;

        public Type[] Dependencies { get; }
    }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; } = new ServiceCollection();
    }

    public class ServiceLocationHelper
    {
        public IServiceLocator Advanced { get; internal set; }
    }

    public class InitializationEngine
    {
        private readonly Assembly[] _assemblies;
        private List<IInitializableModule> _modules = new List<IInitializableModule>();

        /// <summary>The platform's own assembly is always scanned besides the given ones.</summary>
        public InitializationEngine(params Assembly[] assemblies)
        {
            _assemblies = assemblies.Concat(new[] { typeof(InitializationEngine).Assembly }).Distinct().ToArray();
        }

        public ServiceLocationHelper Locate { get; } = new ServiceLocationHelper();

        public void Initialize()
        {
            var types = _assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
            var context = new ServiceConfigurationContext();
            foreach (var type in types)
            {
                foreach (var attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    var serviceType = attribute.ServiceType ?? type;
                    if (attribute.Lifecycle == ServiceInstanceScope.Singleton)
                        context.Services.AddSingleton(serviceType, type);
                    else
                        context.Services.AddTransient(serviceType, type);
                }
            }

            _modules = Order(types.Where(t => t.GetCustomAttribute<InitializableModuleAttribute>() != null
                    && typeof(IInitializableModule).IsAssignableFrom(t)))
                .Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();
            foreach (var module in _modules.OfType<IConfigurableModule>())
            {
                module.ConfigureContainer(context);
            }

            Locate.Advanced = new ServiceProviderLocator(context.Services.BuildServiceProvider());
            ServiceLocator.SetLocator(Locate.Advanced);
            foreach (var module in _modules)
            {
                module.Initialize(this);
            }
        }

        public void Uninitialize()
        {
            foreach (var module in Enumerable.Reverse(_modules))
            {
                module.Uninitialize(this);
            }
        }

        /// <summary>Puts every module after the modules it depends on.</summary>
        private static IEnumerable<Type> Order(IEnumerable<Type> modules)
        {
            var ordered = new List<Type>();
            void Visit(Type type)
            {
                if (ordered.Contains(type))
                    return;
                foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(d => d.Dependencies))
                    Visit(dependency);
                ordered.Add(type);
            }
            foreach (var module in modules.OrderBy(t => t.FullName))
                Visit(module);
            return ordered;
        }
    }
}
