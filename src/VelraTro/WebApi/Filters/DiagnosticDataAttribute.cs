/*
 * Records one diagnostics message per controller action call and publishes it through
 * ICapPublisher under the name DiagnosticData. Recording happens only when the Diagnostics:Enable
 * setting parses as true and the attribute's own Enable flag is set; otherwise the filter just
 * calls the next stage. Because the attribute may sit on both a controller and an action, only one
 * instance per action display name records, and that choice is cached in a static dictionary. The
 * recording instance gathers request data, times the rest of the pipeline, notes any exception
 * message and then publishes. Failures in gathering, noting and publishing are logged and do not
 * stop the request.
 */
namespace VelraTro.WebApi.Filters
{
    using VelraTro.CAP;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc.Controllers;
    using Microsoft.AspNetCore.Mvc.Filters;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Claims;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// AllowMultiple is false, so a single class or method carries at most one instance. A
    /// class-level and a method-level instance can still both apply to one action, which the
    /// selection inside OnActionExecutionAsync resolves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class DiagnosticDataAttribute : Attribute, IAsyncActionFilter, IOrderedFilter
    {
        #region Private Fields

        /// <summary>
        /// Caches, per action display name, the filter instance chosen to record. It is static and
        /// shared by concurrent requests, so it is a ConcurrentDictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IFilterMetadata> _recordingFilters = new ConcurrentDictionary<string, IFilterMetadata>();
        /// <summary>
        /// Topic name for publishing, so subscribers must listen under this same name.
        /// </summary>
        private const string DiagnosticsMessageName = "DiagnosticData";

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The parameterless form turns recording on.
        /// </summary>
        public DiagnosticDataAttribute() : this(true)
        {
        }

        public DiagnosticDataAttribute(bool enable)
        {
            Enable = enable;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Stored as the record's ActionDescription; when it is null, the action name is used
        /// instead.
        /// </summary>
        public string Description { get; set; }

        public bool Enable { get; }

        /// <summary>
        /// The highest possible order makes this filter run after the other action filters on the
        /// way in, so the measured time covers mostly the action itself.
        /// </summary>
        public int Order => int.MaxValue;

        #endregion Public Properties

        #region Public Methods

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var stopwatch = Stopwatch.StartNew();
            var service = context.HttpContext.RequestServices;
            // The logger is resolved before the checks so that the finally block can always use
            // it.
            var logger = service.GetRequiredService<ILogger<DiagnosticDataAttribute>>();
            try
            {
                #region Check

                if (context is null)
                {
                    throw new ArgumentNullException(nameof(context));
                }

                if (next is null)
                {
                    throw new ArgumentNullException(nameof(next));
                }

                if (service is null)
                {
                    throw new ArgumentNullException(paramName: default, message: "无法获得IServiceProvider的实例");
                }

                #endregion Check

                // A missing or unparseable setting leaves enableGlobal false, so diagnostics stay
                // off unless the setting is explicitly true.
                bool.TryParse(service.GetRequiredService<IConfiguration>()["Diagnostics:Enable"], out var enableGlobal);
                if (!enableGlobal || !Enable)
                {
                    await next().ConfigureAwait(false);
                    return;
                }

                // Among the action's DiagnosticDataAttribute filters, the one with the highest
                // Scope records, so a method-level attribute wins over a class-level one. The
                // choice is cached by display name, and later calls only compare references. For
                // example, when both are present, the class-level instance finds the method-level
                // instance stored and steps aside.
                var target = true;
                if (_recordingFilters.TryGetValue(context.ActionDescriptor.DisplayName, out var value))
                {
                    if (!ReferenceEquals(value, this))
                    {
                        target = false;
                    }
                }
                else
                {
                    var filter = context.ActionDescriptor.FilterDescriptors.Where(e => e.Filter is DiagnosticDataAttribute).OrderByDescending(e => e.Scope).First();
                    _recordingFilters[context.ActionDescriptor.DisplayName] = filter.Filter;
                    if (!ReferenceEquals(filter.Filter, this))
                    {
                        target = false;
                    }
                }

                // If the method-level instance was built with enable false, it returns earlier
                // without filling the cache. The class-level instance still picks it here and
                // defers, so no record is made for that action.
                if (!target)
                {
                    await next().ConfigureAwait(false);
                    return;
                }

                var diagnostics = new Diagnostics();

                #region Execution

                try
                {
                    // Gathering errors are logged with event id 1, and recording continues with
                    // whatever fields were filled.
                    await OnActionExecutingAsync(context, diagnostics, service).ConfigureAwait(false);
                }
                catch (Exception exx)
                {
                    logger.LogError(1, exx, exx.Message);
                }

                // BeginTime and EndTime are local wall-clock times, while Elapsed comes from the
                // stopwatch in milliseconds. The call to next is not wrapped, so an exception
                // thrown out of the pipeline skips the recording steps and propagates after the
                // finally block.
                diagnostics.BeginTime = DateTime.Now;
                var sw = Stopwatch.StartNew();
                var executedContext = await next().ConfigureAwait(false);
                sw.Stop();
                diagnostics.EndTime = DateTime.Now;
                diagnostics.Elapsed = sw.ElapsedMilliseconds;

                #endregion Execution

                #region Record Diagnostics Data

                try
                {
                    // Event id 2 marks failures in noting the outcome, and id 3 marks failures in
                    // publishing.
                    await OnActionExecutedAsync(executedContext, diagnostics, service).ConfigureAwait(false);
                }
                catch (Exception exx)
                {
                    logger.LogError(2, exx, exx.Message);
                }

                try
                {
                    // Publishing is cancelled if the client aborts the request.
                    await SendDiagnosticDataAsync(diagnostics, service, executedContext.HttpContext.RequestAborted).ConfigureAwait(false);
                }
                catch (Exception exx)
                {
                    logger.LogError(3, exx, exx.Message);
                }

                #endregion Record Diagnostics Data
            }
            finally
            {
                // The overall timing is logged only above 10 ms and also covers the pass-through
                // paths.
                stopwatch.Stop();
                if (stopwatch.ElapsedMilliseconds > 10L)
                {
                    logger.LogInformation($"执行耗时{nameof(DiagnosticDataAttribute)}->{nameof(OnActionExecutionAsync)}，耗时：{stopwatch.ElapsedMilliseconds}毫秒");
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Reads only controller metadata, the user and request headers, and completes
        /// synchronously. The cast requires a controller action; for any other descriptor it
        /// throws, and the caller logs the error.
        /// </summary>
        private Task OnActionExecutingAsync(ActionExecutingContext context, Diagnostics diagnostics, IServiceProvider service)
        {
            var stopwatch = Stopwatch.StartNew();
            var logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<DiagnosticDataAttribute>>();
            var httpContext = context.HttpContext;
            var headers = httpContext.Request.Headers;
            var actionDescriptor = (ControllerActionDescriptor)context.ActionDescriptor;
            diagnostics.DllName = actionDescriptor.ControllerTypeInfo.Assembly.GetName().Name;
            diagnostics.ControllerName = actionDescriptor.ControllerName;
            diagnostics.ActionName = actionDescriptor.ActionName;
            diagnostics.ActionDescription = Description ?? actionDescriptor.ActionName;
            if (httpContext.User.Identity.IsAuthenticated)
            {
                // A missing or non-numeric NameIdentifier claim leaves PersonnelId at 0, the same
                // value unauthenticated requests get.
                long.TryParse(httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier), out var personnelId);
                diagnostics.PersonnelId = personnelId;
            }
            else
            {
                diagnostics.PersonnelId = default;
            }

            diagnostics.IpAddress = httpContext.Connection.RemoteIpAddress.ToString();
            // Absent headers yield empty strings rather than null.
            diagnostics.ClientType = headers["ClientType"].ToString();
            diagnostics.AppType = headers["AppType"].ToString();
            diagnostics.UserAgent = headers["User-Agent"].ToString();
            diagnostics.Referer = headers["Referer"].ToString();

            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > 10L)
            {
                logger.LogInformation($"执行耗时{nameof(DiagnosticDataAttribute)}->{nameof(OnActionExecutingAsync)}，耗时：{stopwatch.ElapsedMilliseconds}毫秒");
            }

            return Task.CompletedTask;
        }

        private Task OnActionExecutedAsync(ActionExecutedContext context, Diagnostics diagnostics, IServiceProvider service)
        {
            // Only the message is kept; it stays null when the context carries no exception.
            diagnostics.Exception = context.Exception?.Message;
            return Task.CompletedTask;
        }

        private async Task SendDiagnosticDataAsync(Diagnostics diagnostics, IServiceProvider service, CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            var logger = service.GetRequiredService<ILogger<DiagnosticDataAttribute>>();
            // The whole Diagnostics object is the payload, sent under DiagnosticsMessageName.
            await service.GetRequiredService<ICapPublisher>().PublishAsync(DiagnosticsMessageName, diagnostics, cancellationToken: cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > 10L)
            {
                logger.LogInformation($"执行耗时{nameof(DiagnosticDataAttribute)}->{nameof(SendDiagnosticDataAsync)}，耗时：{stopwatch.ElapsedMilliseconds}毫秒");
            }
        }

        #endregion Private Methods

        #region Private Classes

        /// <summary>
        /// Carries one action call's record from gathering through timing to publishing. A new
        /// instance is created for each recorded request.
        /// </summary>
        private class Diagnostics
        {
            public string DllName { get; set; }
            public string ControllerName { get; set; }
            public string ActionName { get; set; }
            public string ActionDescription { get; set; }
            public string IpAddress { get; set; }
            public string Referer { get; set; }
            public long PersonnelId { get; set; }
            public DateTime BeginTime { get; set; }
            public DateTime EndTime { get; set; }
            public long Elapsed { get; set; }
            public string ClientType { get; set; }
            public string AppType { get; set; }
            public string UserAgent { get; set; }
            public string Exception { get; set; }
        }

        #endregion Private Classes
    }
}
