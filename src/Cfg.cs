using BepInEx.Configuration;

namespace BuildCameraPlus
{
    // Register the config values for the Configuration Manager in a known order.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }

    internal static class Cfg
    {
        // Keep the settings in a known order so they do not jump about in the
        // Configuration Manager.
        private static int order = 10000;

        internal static ConfigEntry<T> Add<T>(ConfigFile c, string section, string key, T value,
            string description, AcceptableValueBase range = null)
        {
            // Each call takes the next lower Order, so the settings are listed in the order they
            // are bound here, starting at 10000.
            return c.Bind(new ConfigDefinition(section, key), value,
                new ConfigDescription(description, range, new ConfigurationManagerAttributes { Order = order-- }));
        }
    }
}
