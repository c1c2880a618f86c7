namespace MelraTo.Synchronizer.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public long SyncCloudChangeTimeTicks {
            get {
                return ((long)(this["SyncCloudChangeTimeTicks"]));
            }
            set {
                this["SyncCloudChangeTimeTicks"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public long SyncLocalChangeTimeTicks {
            get {
                return ((long)(this["SyncLocalChangeTimeTicks"]));
            }
            set {
                this["SyncLocalChangeTimeTicks"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LocalSyncRootPath {
            get {
                return ((string)(this["LocalSyncRootPath"]));
            }
            set {
                this["LocalSyncRootPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CloudSyncRootPath {
            get {
                return ((string)(this["CloudSyncRootPath"]));
            }
            set {
                this["CloudSyncRootPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OlympusFilespaceId {
            get {
                return ((string)(this["OlympusFilespaceId"]));
            }
            set {
                this["OlympusFilespaceId"] = value;
            }
        }
    }
}
