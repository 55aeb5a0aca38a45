using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ExpressionEvaluator.Extended
{
    internal class ExtensionMethodResolver
    {
        private List<ExtensionInfo> _Extensions;
        /// <summary>
        /// This cache is static and shared across all resolvers and threads, which load it one at a
        /// time. It is keyed by namespace and extended type name, so each namespace is loaded once.
        /// </summary>
        private static Dictionary<string, List<MethodInfo>> _ExtensionMethodsCache = new Dictionary<string, List<MethodInfo>>();

        // Name of the extended type, and all extension methods for that type.
        private Dictionary<string, List<MethodInfo>> _ExtensionMethods;
        protected Dictionary<string, List<MethodInfo>> ExtensionMethods
        {
            get
            {
                if (_ExtensionMethods == null)
                {
                    // Loaded lazily on first use, because scanning every loaded assembly is
                    // costly.
                    _ExtensionMethods = LoadExtensionMethods(_Extensions);
                }
                return _ExtensionMethods;
            }
        }        

        public ExtensionMethodResolver(List<ExtensionInfo> extensions)
        {
            _Extensions = extensions;
        }

        /// <summary>
        /// Gets the extension methods for the specified type.
        /// </summary>
        /// <param name="typeName">Name of the type for which the extension method should extend.</param>
        /// <returns>Extnsion methods for the type; null if the type has no extension methods.</returns>
        public List<MethodInfo> GetExtensionMethodsForType(string typeName)
        {
            if (this.ExtensionMethods.ContainsKey(typeName))
            {
                return this.ExtensionMethods[typeName];
            }

            return null;
        }

        /// <summary>
        /// The cache key of the extension methods in a namespace for an extended type name.
        /// </summary>
        private static string CacheKey(string namespaceName, string typeName)
        {
            return namespaceName + "." + typeName;
        }

        /// <summary>
        /// Loads the extension methods.
        /// </summary>
        /// <param name="extensions">Extensions used to get extension methods.</param>
        /// <returns>Extension methods.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static Dictionary<string, List<MethodInfo>> LoadExtensionMethods(List<ExtensionInfo> extensions)
        {
            var extensionsToLoad = new List<ExtensionInfo>();
            foreach (var item in extensions)
            {
                if (!_ExtensionMethodsCache.ContainsKey(CacheKey(item.NamespaceName, item.TypeName)))
                {
                    // The key is added before the scan, so a type with no matching methods still
                    // gets an empty list and is never scanned again.
                    _ExtensionMethodsCache.Add(CacheKey(item.NamespaceName, item.TypeName), new List<MethodInfo>());
                    extensionsToLoad.Add(item);
                }
            }

            if (extensionsToLoad.Count > 0)
            {
                // Extension classes are static, which means sealed, non-generic and not nested.
                // Only assemblies already loaded are scanned; of an assembly that cannot be fully
                // loaded, the types that did load are scanned.
                var extensionMethods = from type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly =>
                          {
                              try { return assembly.GetTypes(); }
                              catch (ReflectionTypeLoadException e) { return e.Types.Where(loaded => loaded != null).ToArray(); }
                          })
                          where type.IsSealed && !type.IsGenericType && !type.IsNested
                          from method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                          where method.IsDefined(typeof(ExtensionAttribute), false)
                          where extensionsToLoad.Any(exInfo =>
                          {
                              var parameterType = method.GetParameters()[0].ParameterType;
                              // A match needs the first parameter's simple type name and the
                              // declaring class's namespace; the class name given in the info is
                              // not checked.
                              return (parameterType.Name == exInfo.TypeName && method.DeclaringType.Namespace == exInfo.NamespaceName);
                          })
                          select method;

                // Only groups for keys added in this call are found, because the filter above
                // passed only those keys.
                foreach (var item in extensionMethods.GroupBy(method => CacheKey(method.DeclaringType.Namespace, method.GetParameters()[0].ParameterType.Name)))
                {
                    _ExtensionMethodsCache[item.Key].AddRange(item);
                }
            }

            var newExtensions = new Dictionary<string, List<MethodInfo>>(extensions.Count);
            foreach (var item in extensions)
            {
                if (!newExtensions.ContainsKey(item.TypeName))
                {
                    newExtensions.Add(item.TypeName, new List<MethodInfo>());
                }
                // Each resolver gets its own list, which joins the namespaces named for the type;
                // a repeated namespace adds nothing.
                newExtensions[item.TypeName] = newExtensions[item.TypeName].Union(_ExtensionMethodsCache[CacheKey(item.NamespaceName, item.TypeName)]).ToList();
            }

            return newExtensions;
        }
    }
}
