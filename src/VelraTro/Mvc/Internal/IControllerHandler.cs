/*
 * Hooks called when a controller is created and when it is released.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace VelraTro.Mvc.Internal
{
    internal interface IControllerHandler
    {
        void Create(ControllerContext controllerContext);

        void Release(ControllerContext context, Object controller);
    }
}
