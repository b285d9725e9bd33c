using System;

namespace VelraTro.Model
{
    /// <summary>
    /// The parts of a request a parameter value is read from.
    /// </summary>
    [Flags]
    public enum ParameterType
    {
        Query = 1,
        Form = 2,
        Route = 4,
        Header = 8,
        Cookie = 16,
        All = Query | Form | Route | Header | Cookie
    }
}
