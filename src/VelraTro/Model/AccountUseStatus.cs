namespace VelraTro.Model
{
    /// <summary>
    /// States of an account.
    /// </summary>
    public enum AccountUseStatus
    {
        Normal,
        Disabled,
        Locked
    }
}
