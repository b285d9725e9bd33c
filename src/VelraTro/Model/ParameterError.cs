using System.Collections.Generic;

namespace VelraTro.Model
{
    /// <summary>
    /// The validation messages of one request parameter.
    /// </summary>
    public class ParameterError
    {
        public string ParamName { get; set; }

        public List<string> ErrorMessages { get; set; }
    }
}
