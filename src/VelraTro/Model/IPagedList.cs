namespace VelraTro.Model
{
    /// <summary>
    /// A page of a larger list.
    /// </summary>
    public interface IPagedList
    {
        int TotalItemCount { get; }
    }
}
