namespace System
{
    /// <summary>
    /// Holds configuration and state key names as constants; the colon-separated ones follow the
    /// IConfiguration section path form, so "Application:Name" reads Name inside the Application
    /// section.
    /// </summary>
    public class ConfigurationKeys
    {
        /// <summary>
        /// The HTTP context state authentication security key.
        /// </summary>
        public const string HttpContextStateAuthenticationSecurityKey = "WebApi_Authentication_Security";

        /// <summary>
        /// The authentication security dataproxy key.
        /// </summary>
        public const string AuthenticationSecurityProxyKey = "ConnectionStrings:AuthenticationSecurityDataProxy";

        /// <summary>
        /// The HTTP Cache configuration key.
        /// </summary>
        public const string HttpCacheConfigKey = "HttpCacheConfiguration";

        // #Application_Settings
        /// <summary>
        /// The application name configuration key.
        /// </summary>
        public const string AppNameConfigKey = "Application:Name";

        /// <summary>
        /// The application loaded point configuration key.
        /// </summary>
        public const string AppLoadedPointConfigKey = "Application:LoadedPoint";

        /// <summary>
        /// The application loaded method configuration key.
        /// </summary>
        public const string AppLoadedMethodConfigKey = "Application:LoadedMethod";

        /// <summary>
        /// The authenticate type configuration key.
        /// </summary>
        public const string AuthenticateTypeConfigKey = "Application:AuthenticateType";

        /// <summary>
        /// The authorize type configuration key.
        /// </summary>
        public const string AuthorizeTypeConfigKey = "Application:AuthorizeType";

        /// <summary>
        /// The login URL configuration key.
        /// </summary>
        public const string LoginUrlConfigKey = "Application:LoginUrl";

        /// <summary>
        /// The action method configuration key.
        /// </summary>
        public const string ActionMethodConfigKey = "Application:ActionMethod";

        /// <summary>
        /// The misconfigured first present configuration key.
        /// </summary>
        public const string MisconfiguredFirstPresentConfigKey = "Application:MisconfiguredFirstPresent";

        /// <summary>
        /// The misconfigured empty model state configuration key.
        /// </summary>
        public const string MisconfiguredEmptyModelStateConfigKey = "Application:MisconfiguredEmptyModelState";

        /// <summary>
        /// The infrastructure logging policy configuration key.
        /// </summary>
        public const string InfrastructureLoggingPolicyConfigKey = "Application:InfrastructureLoggingPolicy";

        /// <summary>
        /// The claim key configuration key.
        /// </summary>
        public const string ClaimKeyConfigKey = "Application:ClaimKey";

        /// <summary>
        /// Key under which a client address value is looked up; renaming it breaks every reader and
        /// writer that agrees on this exact string.
        /// </summary>
        public const string CommonHttpAddressHeaderKey = "VelraTro.Http.Real.IpAddress";

        // #IpGeolocation

        /// <summary>
        /// The enable reverse proxy configuration key.
        /// </summary>
        public const string EnableReverseProxyConfigKey = "Reverse_Proxy:Enable";

        /// <summary>
        /// The search hosts configuration key.
        /// </summary>
        public const string SearchHostsConfigKey = "Reverse_Proxy:SearchHosts";
    }
}
