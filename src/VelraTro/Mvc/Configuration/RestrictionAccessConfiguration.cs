namespace VelraTro.Mvc.Configuration
{
    /// <summary>
    /// 访问限制配置
    /// </summary>
    public class RestrictionAccessConfiguration
    {
        /// <summary>
        /// <see cref="RestrictionAccess"/>
        /// </summary>
        public RestrictionAccess RestrictionAccess { get; set; }
    }

    /// <summary>
    /// 访问限制选项配置
    /// </summary>
    public class RestrictionAccess
    {
        /// <summary>
        /// 启用开关
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// IP 地址
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// 国家
        /// </summary>
        public string Countries { get; set; }

        /// <summary>
        /// 路径
        /// <para>默认为所有请求</para>
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 发生错误时是否阻止请求
        /// </summary>
        public bool BlockOnError{ get; set; }
    }
}
