using System;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// How the current request uses the database; one instance per request.
    /// </summary>
    public interface IDataAccessContext
    {
        Access Access { get; set; }

        bool UseTransaction { get; set; }

        string UserId { get; set; }

        /// <summary>
        /// Set when the request failed, so its data work can see it.
        /// </summary>
        Exception Exception { get; set; }
    }

    internal class DataAccessContext : IDataAccessContext
    {
        public Access Access { get; set; }

        public bool UseTransaction { get; set; }

        public string UserId { get; set; }

        public Exception Exception { get; set; }
    }
}
