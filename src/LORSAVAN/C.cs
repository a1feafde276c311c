namespace LORSAVAN
{
    /// <summary>
    /// Bus command names and keys of the app configuration (AppConfig).
    /// </summary>
    public static class C
    {
        public const string sys_call = "sys_call";
        public const string get = "appconf_get";
        public const string set = "appconf_set";
        public const string exists = "appconf_exists";
        public const string appconf_urlExists = "appconf_urlExists";
        public const string appconf_readURI = "appconf_readURI";
        public const string appconf_writeURI = "appconf_writeURI";
        public const string appconf_urlUtf8 = "utf8";
        public const string appconf_appModeKey = "appMode";
        public const string appconf_appModeCacheKey = "appModeCache";
        // The environment variable holding the home folder that the mode files live under.
        public const string homePath = "HOME";
        public const string appconf_modeFileRelativeURI = "/mode/";
        public const string appconf_modeFileExtension = ".json";
        public const string appconf_modeFileURI = "file://";
    }

    /// <summary>
    /// Host names that the plugin resolvers serve.
    /// </summary>
    public static class PluginKeys
    {
        public const string kTM_APP_HOST = "app";
        public const string kTM_GLOBALRESOURCE_HOST = "global";
        public const string kTM_PLUGIN_HOST = "plugins";
    }
}

namespace LORSAVAN
{
    // Names that JBusSocket asks the session for and listens on.
    public static class TYPE
    {
        public static class SAPI
        {
            public const string H168_GetLocalIp = "H168_GetLocalIp";
        }
    }

    public static class SOCKET
    {
        public static class PROTOCOL
        {
            public const string TCP = "tcp";
        }
    }

    public static class ADDONS
    {
        public static class SOCKET
        {
            public const string PORT = "8009";
        }
    }
}
