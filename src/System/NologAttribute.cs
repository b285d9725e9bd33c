namespace System
{
    /// <summary>
    /// API 日志记录抑制标记
    /// </summary>
    public sealed class NologAttribute : Attribute
    {
        /// <summary>
        /// ctor
        /// </summary>
        public NologAttribute()
        {
        }
    }
}
