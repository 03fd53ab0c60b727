/*
 * Builds interception proxies for configuration objects from one shared Castle DynamicProxy
 * generator. The generator is created once, through a private instance whose module scope first
 * loads a proxy assembly saved by an earlier run from the app domain's dynamic directory. That
 * instance also registers a domain-unload handler that writes the generated proxy types back
 * there. CreateClassProxyWithTarget wraps an existing instance, and the private selector routes
 * only string, string-list and string-dictionary getters to the shared interceptor.
 */
namespace Fenbeno.Connectors.SelriTo.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Castle.DynamicProxy;
    using log4net;

    public class ProxyFactory
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ProxyFactory).FullName);
        private static readonly ProxyGenerator proxyGenerator = CreateProxyGenerator();
        /// <summary>
        /// Settable within the assembly; proxies created afterwards use the new value, since each
        /// call passes the current one.
        /// </summary>
        internal static IInterceptor Interceptor { get; set; } = new ConfigInterceptor();
        private const string weakAssemblyName = "Config.Proxies";
        private const string weakModulePath = "Config.Proxies.dll";

        private readonly ModuleScope scope;

        private ProxyFactory()
        {
            // Signing is disabled and saving enabled, so the weak-named module Config.Proxies.dll
            // can be written on unload and loaded again at the next start.
            this.scope = new ModuleScope(disableSignedModule: true, savePhysicalAssembly: true, strongAssemblyName: ModuleScope.DEFAULT_ASSEMBLY_NAME, strongModulePath: ModuleScope.DEFAULT_FILE_NAME, weakAssemblyName: weakAssemblyName, weakModulePath: weakModulePath);
        }

        private static ProxyGenerator CreateProxyGenerator()
        {
            return new ProxyFactory().BuildProxyGenerator();
        }

        private ProxyGenerator BuildProxyGenerator()
        {
            this.LoadAssemblyIntoCache();
            ProxyGenerator gen = new ProxyGenerator(new DefaultProxyBuilder(this.scope));
            CreateAppDomainUnloadHook();
            return gen;
        }

        private void LoadAssemblyIntoCache()
        {
            //try to load dynamic assembly.
            String dynamicDirectory = AppDomain.CurrentDomain.DynamicDirectory;
            // Without a dynamic directory or a saved module, the scope starts empty and proxy
            // types are generated as needed.
            if (!Directory.Exists(dynamicDirectory))
                return;
            string modulePath = Path.Combine(dynamicDirectory, weakModulePath);
            if (!File.Exists(modulePath))
                return;
            Assembly cachedAssembly = Assembly.LoadFrom(modulePath);
            if (cachedAssembly != null)
            {
                this.scope.LoadAssemblyIntoCache(cachedAssembly);
            }
        }

        private void CreateAppDomainUnloadHook()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, eventArgs) =>
            {
                 // A null dynamic directory skips saving, and a missing one is created. Any save
                 // failure is only logged as a warning, so domain unload goes on.
                 string dynamicDirectory = AppDomain.CurrentDomain.DynamicDirectory;
                if (dynamicDirectory == null)
                    return;
                try
                {
                    if (!Directory.Exists(dynamicDirectory))
                    {
                        Directory.CreateDirectory(dynamicDirectory);
                    }
                    // Do not save type file as it is generated again.
                    this.scope.SaveAssembly(strongNamed: false);
                }
                catch (Exception ex)
                {
                    ProxyFactory.log.Warn("Could not save generated assembly.");
                    ProxyFactory.log.Warn(ex);
                }
            };
        }

        private static bool IsInterceptedGetter(MethodInfo methodInfo)
        {
            // Only property getters qualify: special-name methods prefixed get_ whose return type
            // is string, or is matched by ReflectionUtils.IsSubClass against the string dictionary
            // or string list interfaces.
            return methodInfo.IsSpecialName &&
                   methodInfo.Name.StartsWith("get_", StringComparison.Ordinal) &&
                   (
                       methodInfo.ReturnType == typeof(String) ||  
                       ReflectionUtils.IsSubClass(methodInfo.ReturnType, typeof(IDictionary<string, string>)) || 
                       ReflectionUtils.IsSubClass(methodInfo.ReturnType, typeof(IList<string>))
                   );
        }

        public static T CreateClassProxyWithTarget<T>(T instance) where T : class
        {
            var options = new ProxyGenerationOptions {Selector = new InterceptorSelector()};
            return proxyGenerator.CreateClassProxyWithTarget(instance, options, Interceptor);
        }

        [Serializable]
        private class InterceptorSelector : IInterceptorSelector
        {
            public IInterceptor[] SelectInterceptors(Type type, MethodInfo method, IInterceptor[] interceptors)
            {
                // An empty array makes every other method, setters included, run without the
                // interceptor.
                if (IsInterceptedGetter(method))
                    return interceptors;
                return new IInterceptor[0];
            }
        }
    }
}
