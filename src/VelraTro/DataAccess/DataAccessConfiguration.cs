namespace VelraTro.DataAccess
{
    /// <summary>
    /// The data access settings AddWebApi binds the configuration to.
    /// </summary>
    public class DataAccessConfiguration
    {
    }
}
