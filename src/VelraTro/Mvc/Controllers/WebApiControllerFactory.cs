/*
 * Extends the default MVC controller factory so that an injected IControllerHandler is told about
 * each controller's lifetime. Create gets the context before the base factory activates the
 * controller. Release gets the context and instance before the base factory releases it. So in
 * both directions the handler runs first.
 */
using System.Collections.Generic;
using VelraTro.Mvc.Internal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Internal;

namespace VelraTro.Mvc.Controllers
{
    internal class WebApiControllerFactory : DefaultControllerFactory
    {
        private readonly IControllerHandler _controllerHandler;

        public WebApiControllerFactory(IControllerActivator controllerActivator, IEnumerable<IControllerPropertyActivator> propertyActivators, IControllerHandler controllerHandler) : base(controllerActivator, propertyActivators)
        {
            _controllerHandler = controllerHandler;
        }        

        public override object CreateController(ControllerContext context)
        {
            _controllerHandler.Create(context);
            return base.CreateController(context);
        }

        public override void ReleaseController(ControllerContext context, object controller)
        {
            _controllerHandler.Release(context, controller);
            base.ReleaseController(context, controller);
        }
    }
}
