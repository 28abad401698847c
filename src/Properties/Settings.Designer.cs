namespace VALMEDOR.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>address the cloud server binds to; empty: any address</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UDPCloudIP
        {
            get { return ((string)(this["UDPCloudIP"])); }
        }

        /// <summary>port the cloud server binds to (60000 is the devices' own port)</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("61000")]
        public int UDPCloudShortPort
        {
            get { return ((int)(this["UDPCloudShortPort"])); }
        }
    }
}
