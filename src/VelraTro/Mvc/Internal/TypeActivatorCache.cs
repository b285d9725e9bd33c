/*
 * Creates instances of a given type through dependency injection. The constructor-invoking factory
 * for each type is built once and reused from a thread-safe cache on later calls.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using System;
using ObjectFactory = Microsoft.Extensions.DependencyInjection.ObjectFactory;

#nullable enable

namespace VelraTro.Mvc.Internal
{
    internal interface ITypeActivatorCache
    {
        TInstance CreateInstance<TInstance>(IServiceProvider serviceProvider, Type implementationType);
    }

    internal class TypeActivatorCache : ITypeActivatorCache
    {
        private readonly ConcurrentDictionary<Type, ObjectFactory> _typeActivatorCache = new ConcurrentDictionary<Type, ObjectFactory>();
        /// <summary>
        /// Empty argument types mean every constructor parameter must be resolvable from the
        /// service provider.
        /// </summary>
        private readonly Func<Type, ObjectFactory> _createFactory = type => ActivatorUtilities.CreateFactory(type, Type.EmptyTypes);

        public TInstance CreateInstance<TInstance>(IServiceProvider serviceProvider, Type implementationType)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            if (implementationType == null)
            {
                throw new ArgumentNullException(nameof(implementationType));
            }

            var factory = _typeActivatorCache.GetOrAdd(implementationType, _createFactory);
            // The result is cast to TInstance, which throws InvalidCastException if the created
            // object is not assignable to it.
            return (TInstance)factory(serviceProvider, (object[]?)null);
        }
    }
}
