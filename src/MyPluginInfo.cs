namespace CrimsonRaidGuard
{
    /// <summary>
    /// The plugin's identity; PLUGIN_GUID is also the base name of its .cfg file.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "CrimsonRaidGuard";
        public const string PLUGIN_NAME = "CrimsonRaidGuard";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
