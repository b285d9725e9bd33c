using System;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// The kind of database access an action makes.
    /// </summary>
    public enum Access
    {
        Read,
        Write
    }

    /// <summary>
    /// Sets the request's IDataAccessContext before the action's controller is created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class UseDatabaseAttribute : Attribute
    {
        public UseDatabaseAttribute(Access access = Access.Read, bool useTransaction = false)
        {
            Access = access;
            UseTransaction = useTransaction;
        }

        public Access Access { get; }

        public bool UseTransaction { get; }
    }
}
