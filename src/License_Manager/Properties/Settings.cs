/*
 * Typed access to the per-user settings. Each property reads and writes a key of the same name in
 * the base class's store; the attribute default applies until a user value exists, and it is
 * turned into the property's type. A changed value lasts past the program only after
 * Settings.Default.Save(), as DeleteLicenseHelper does for hashesToDelete. The property attributes
 * are where the defaults live, so changing a default means changing the attribute.
 */
namespace License_Manager.Properties {
    /// <summary>
    ///   The user settings of the program; their defaults are also written in App.config.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that background tasks and the UI thread can reach the
        /// same store through Default under a lock.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// The one shared instance; values load on first access and assignments are visible to all
        /// later readers.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Address that every license server call in Utils contacts; InitializeContactServer hands
        /// it to the SDK as given.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost")]
        public string licenseServerAddress {
            get {
                return ((string)(this["licenseServerAddress"]));
            }
            set {
                this["licenseServerAddress"] = value;
            }
        }
        
        /// <summary>
        /// The attribute's text default is converted to uint on first read; a stored value that
        /// does not fit uint makes loading fail.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8208")]
        public uint lockSelector2 {
            get {
                return ((uint)(this["lockSelector2"]));
            }
            set {
                this["lockSelector2"] = value;
            }
        }
        
        /// <summary>
        /// Empty by default; no file is set until the user chooses one.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string logoFile {
            get {
                return ((string)(this["logoFile"]));
            }
            set {
                this["logoFile"] = value;
            }
        }
        
        /// <summary>
        /// Empty by default, meaning no usage log file has been chosen.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string usageLogFile {
            get {
                return ((string)(this["usageLogFile"]));
            }
            set {
                this["usageLogFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool useEMS {
            get {
                return ((bool)(this["useEMS"]));
            }
            set {
                this["useEMS"] = value;
            }
        }
        
        /// <summary>
        /// Semicolon-separated license hashes whose uninstall failed; DeleteLicenseHelper appends
        /// to it without duplicates and saves at once.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string hashesToDelete {
            get {
                return ((string)(this["hashesToDelete"]));
            }
            set {
                this["hashesToDelete"] = value;
            }
        }
        
        /// <summary>
        /// Starts true so that a fresh settings store reports it; nothing in this class ever clears
        /// it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool upgradeRequired {
            get {
                return ((bool)(this["upgradeRequired"]));
            }
            set {
                this["upgradeRequired"] = value;
            }
        }
        
        /// <summary>
        /// Text key of the view to show; the default is "status".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("status")]
        public string defaultView {
            get {
                return ((string)(this["defaultView"]));
            }
            set {
                this["defaultView"] = value;
            }
        }
        
        /// <summary>
        /// Empty until a user name is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string actServerUserName {
            get {
                return ((string)(this["actServerUserName"]));
            }
            set {
                this["actServerUserName"] = value;
            }
        }
        
        /// <summary>
        /// A stored value below zero cannot exist, since the type is uint.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("24")]
        public uint defaultCommuterDuration {
            get {
                return ((uint)(this["defaultCommuterDuration"]));
            }
            set {
                this["defaultCommuterDuration"] = value;
            }
        }
        
        /// <summary>
        /// Off by default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool keepAlive {
            get {
                return ((bool)(this["keepAlive"]));
            }
            set {
                this["keepAlive"] = value;
            }
        }
        
        /// <summary>
        /// File name only; GetLicenseFilePath joins it to the license manager's folder unless the
        /// LSERVRC variable is set.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("lservrc")]
        public string licenseFileName {
            get {
                return ((string)(this["licenseFileName"]));
            }
            set {
                this["licenseFileName"] = value;
            }
        }
        
        /// <summary>
        /// Uses the same uint conversion as the other numeric settings; the default is 300.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300")]
        public uint licenseRenewalInterval {
            get {
                return ((uint)(this["licenseRenewalInterval"]));
            }
            set {
                this["licenseRenewalInterval"] = value;
            }
        }
    }
}
