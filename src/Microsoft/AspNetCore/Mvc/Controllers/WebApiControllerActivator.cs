/*
 * Builds controller instances for a request and tears them down again, handing construction to the
 * cached type activator, which resolves dependencies from the request's service provider. Create
 * and Release each pass the context to the injected controller handler first, so that handler runs
 * before a controller is created and before it is disposed. Create checks that the context, its
 * action descriptor and the descriptor's controller type are all present, and throws an argument
 * exception if any is missing. Release disposes only controllers that implement IDisposable.
 */
using System;
using VelraTro.Mvc;
using VelraTro.Mvc.Internal;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Microsoft.AspNetCore.Mvc.Controllers
{
    /// <summary>
    /// As an IControllerActivator, MVC pairs each Create call with a Release call for the
    /// controller that Create returned.
    /// </summary>
    internal class WebApiControllerActivator : IControllerActivator
    {
        private readonly ITypeActivatorCache _typeActivatorCache;
        private readonly IControllerHandler _controllerHandler;

        public WebApiControllerActivator(IControllerHandler controllerHandler, ITypeActivatorCache typeActivatorCache)
        {
            // Both dependencies are required, so a missing registration fails when the activator
            // is constructed rather than on the first request.
            _controllerHandler = controllerHandler ?? throw new ArgumentNullException(nameof(controllerHandler));
            _typeActivatorCache = typeActivatorCache ?? throw new ArgumentNullException(nameof(typeActivatorCache));
        }

        /// <summary>
        /// Creates a controller with the specified type.
        /// </summary>
        /// <param name="controllerContext">Thecontroller context.</param>
        /// <returns>Thecontroller instance.</returns>
        public object Create(ControllerContext controllerContext)
        {
            if (controllerContext == null)
            {
                throw new ArgumentNullException(nameof(controllerContext));
            }

            if (controllerContext.ActionDescriptor == null)
            {
                // The message comes from a resource template filled with the property name and its
                // owner, here ActionDescriptor and ControllerContext.
                throw new ArgumentException(string.Format(Resources.PropertyOfTypeCannotBeNull, nameof(controllerContext.ActionDescriptor), nameof(ControllerContext)));
            }

            var controllerTypeInfo = controllerContext.ActionDescriptor.ControllerTypeInfo;
            if (controllerTypeInfo == null)
            {
                throw new ArgumentException(string.Format(Resources.PropertyOfTypeCannotBeNull, nameof(controllerContext.ActionDescriptor.ControllerTypeInfo), nameof(controllerContext.ActionDescriptor)));
            }

            // 执行创建前处理
            _controllerHandler.Create(controllerContext);

            // Resolving from RequestServices means the controller's constructor dependencies come
            // from the current request's scope.
            var serviceProvider = controllerContext.HttpContext.RequestServices;
            // The declared controller type, not the requested interface, decides what gets built,
            // and the result is returned as a plain object.
            return _typeActivatorCache.CreateInstance<object>(serviceProvider, controllerTypeInfo.AsType());
        }

        /// <summary>
        /// Releases the specified <paramref name="controller"/>.
        /// </summary>
        /// <param name="context">The controller context.</param>
        /// <param name="controller">The controller.</param>
        public void Release(ControllerContext context, object controller)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (controller == null)
            {
                throw new ArgumentNullException(nameof(controller));
            }

            // 执行释放前处理
            _controllerHandler.Release(context, controller);
            // 如果控制器实现IDisposable，则释放它
            if (controller is System.IDisposable disposable)
            {
                // Disposal runs after the handler's release step, so that step still sees a live
                // controller.
                disposable.Dispose();
            }
        }
    }
}
