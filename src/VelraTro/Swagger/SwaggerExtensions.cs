using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace VelraTro.Swagger
{
    public static class SwaggerExtensions
    {
        /// <summary>
        /// Serves the Swagger JSON and UI, unless the environment is Production and enableProductionSwagger is false.
        /// </summary>
        public static IApplicationBuilder UseWebApiSwaggerUI(this IApplicationBuilder app, Action<SwaggerUIOptions> setup, bool enableProductionSwagger)
        {
            if (app.ApplicationServices.GetRequiredService<IWebHostEnvironment>().IsProduction() && !enableProductionSwagger)
                return app;

            return app.UseSwagger().UseSwaggerUI(setup);
        }
    }
}
