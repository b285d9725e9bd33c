using System;
using System.Collections.Generic;
using VelraTro.Model;

namespace VelraTro.Mvc.Filters
{
    /// <summary>
    /// The account states an action or controller allows.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class AllowStatusAccessAttribute : Attribute
    {
        public AllowStatusAccessAttribute(params AccountUseStatus[] status)
        {
            Status = status;
        }

        public IEnumerable<AccountUseStatus> Status { get; }
    }
}
