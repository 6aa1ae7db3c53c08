using System.Configuration;

namespace ObsaVio.QuickViewPlugin.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Mono's settings store skips a value that came from its default, though it was changed in place as
        /// RememberedDevices is, so that one is set again before each save.
        /// </summary>
        public override void Save()
        {
            this["RememberedDevices"] = RememberedDevices;
            base.Save();
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FirstRun
        {
            get { return (bool)this["FirstRun"]; }
            set { this["FirstRun"] = value; }
        }

        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        [DefaultSettingValue("<WakeOnLanDeviceList><Devices /></WakeOnLanDeviceList>")]
        public WakeOnLanDeviceList RememberedDevices
        {
            get { return (WakeOnLanDeviceList)this["RememberedDevices"]; }
            set { this["RememberedDevices"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool HideNotificationRemoveWarning
        {
            get { return (bool)this["HideNotificationRemoveWarning"]; }
            set { this["HideNotificationRemoveWarning"] = value; }
        }
    }
}
