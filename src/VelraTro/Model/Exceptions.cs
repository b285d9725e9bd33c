using System;

namespace VelraTro.Model
{
    /// <summary>
    /// An expected failure whose message is meant for the caller.
    /// </summary>
    public class BusinessException : Exception
    {
        public BusinessException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The caller may not do this; answered with the unauthorized reply.
    /// </summary>
    public class UnauthorizedException : BusinessException
    {
        public UnauthorizedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Marks a request whose reply was a failure.
    /// </summary>
    public class FailException : Exception
    {
        public FailException(string message) : base(message)
        {
        }
    }
}
