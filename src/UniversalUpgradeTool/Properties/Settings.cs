/*
 * Keeps one synchronized instance holding a per-user flag. The flag starts false and persists only
 * once Save is called on it.
 */
using System.Configuration;

namespace UniversalUpgradeTool.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool HasAcceptedEULA
        {
            get { return (bool)this["HasAcceptedEULA"]; }
            set { this["HasAcceptedEULA"] = value; }
        }
    }
}
