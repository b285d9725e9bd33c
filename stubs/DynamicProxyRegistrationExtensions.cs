// Stand-in for the Autofac.Extras.DynamicProxy package, which is not served here: the two registration
// extensions StartupBase.ConfigureContainer calls, written from that caller. Each activated instance is
// replaced by a Castle interface proxy whose interceptors are resolved from the container.
using Autofac.Builder;
using Autofac.Core;
using Castle.DynamicProxy;

namespace Autofac.Extras.DynamicProxy
{
    public static class RegistrationExtensions
    {
        private const string InterceptorsKey = "Autofac.Extras.DynamicProxy.Interceptors";

        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        /// <summary>
        /// Serves each instance through a proxy of the interfaces it is registered as.
        /// </summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> EnableInterfaceInterceptors<TLimit, TActivatorData, TStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration)
        {
            registration.OnActivating(args =>
            {
                var interfaces = args.Component.Services.OfType<IServiceWithType>().Select(service => service.ServiceType).Where(type => type.IsInterface).Distinct().ToArray();
                if (interfaces.Length == 0 || !args.Component.Metadata.TryGetValue(InterceptorsKey, out var types))
                    return;

                var interceptors = ((Type[])types).Select(type => (IInterceptor)args.Context.Resolve(type)).ToArray();
                args.ReplaceInstance(Generator.CreateInterfaceProxyWithTargetInterface(interfaces[0], interfaces[1..], args.Instance, interceptors));
            });
            return registration;
        }

        /// <summary>
        /// The interceptor types, resolved from the container, that the proxies call through.
        /// </summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> InterceptedBy<TLimit, TActivatorData, TStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration, params Type[] interceptorServiceTypes)
            => registration.WithMetadata(InterceptorsKey, interceptorServiceTypes);
    }
}
