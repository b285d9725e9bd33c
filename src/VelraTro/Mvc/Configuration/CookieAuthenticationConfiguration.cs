namespace VelraTro.Mvc.Configuration
{
    /// <summary>
    /// Cookie 认证配置
    /// </summary>
    public class CookieAuthenticationConfiguration
    {
        /// <summary>
        /// <see cref="CookieAuthOptions"/>
        /// </summary>
        public CookieAuthOptions Cookie { get; set; }
    }

    /// <summary>
    /// Cookie 认证配置选项
    /// </summary>
    public class CookieAuthOptions
    {
        /// <summary>
        /// 登录页面路径
        /// <para>默认值为 <example>/account/login</example></para>
        /// </summary>
        public string LoginPath { get; set; }

        /// <summary>
        /// 登出页面路径
        /// <para>默认值为 <example>/account/logout</example></para>
        /// </summary>
        public string LogoutPath { get; set; }

        /// <summary>
        /// 是否持续 Cookie
        /// <para>默认值为 true</para>
        /// </summary>
        public bool SlidingExpiration { get; set; } = true;

        /// <summary>
        /// Cookie 有效期
        /// <para>默认值为 1 天</para>
        /// </summary>
        // ReSharper disable once StringLiteralTypo
        public string ExpireTimeSpan { get; set; } = "1d";

        /// <summary>
        /// Cookie 路径
        /// <para>默认值为 '/'</para>
        /// </summary>
        public string CookiePath { get; set; } = "/";

        /// <summary>
        /// 应用名称
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Cookie 持久化路径
        /// </summary>
        public string PersistKeysFolder { get; set; }
    }
}
