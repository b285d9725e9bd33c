using System;

namespace VelraTro.DynamicProxy
{
    /// <summary>
    /// Put on an interface method: services registered through that interface are called through DefaultInterceptor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class InterceptorAttribute : Attribute
    {
    }
}
