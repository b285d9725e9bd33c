/*
 * Greet runs through DefaultInterceptor because of [Interceptor], which logs its timing.
 */
using VelraTro.DynamicProxy;

namespace Example.Services
{
    public interface IGreeter
    {
        [Interceptor]
        string Greet(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name) => $"你好，{name}";
    }
}
