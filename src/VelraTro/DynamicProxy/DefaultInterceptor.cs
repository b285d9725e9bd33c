/*
 * Times every intercepted call and logs the target type, method name and elapsed milliseconds.
 */
using System.Diagnostics;
using Castle.DynamicProxy;
using Microsoft.Extensions.Logging;

namespace VelraTro.DynamicProxy
{
    /// <summary>
    /// Lets the call run and logs the method and how long it took.
    /// </summary>
    public class DefaultInterceptor : IInterceptor
    {
        private readonly ILogger<DefaultInterceptor> _logger;

        public DefaultInterceptor(ILogger<DefaultInterceptor> logger)
        {
            _logger = logger;
        }

        public void Intercept(IInvocation invocation)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                invocation.Proceed();
            }
            finally
            {
                // Runs in finally, so a call that throws is still timed and logged while its
                // exception propagates.
                stopwatch.Stop();
                // TargetType is read with ?. because it can be null.
                _logger.LogInformation("{type}.{method}，耗时:{elapsed}毫秒", invocation.TargetType?.FullName, invocation.Method.Name, stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
