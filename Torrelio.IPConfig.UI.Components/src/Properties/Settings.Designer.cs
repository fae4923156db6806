namespace Torrelio.IPConfig.UI.Components.Properties {
    using System;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ApplicationData")]
        public global::System.Environment.SpecialFolder CommentStorageBaseFolder {
            get {
                return ((global::System.Environment.SpecialFolder)(this["CommentStorageBaseFolder"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("{0}\\{1}\\ModuleComments.xml")]
        public string CommentStorageRelativeFileName_Format {
            get {
                return ((string)(this["CommentStorageRelativeFileName_Format"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ScanSetting_ScanOnAllNetworkInterfaces {
            get {
                return ((bool)(this["ScanSetting_ScanOnAllNetworkInterfaces"]));
            }
            set {
                this["ScanSetting_ScanOnAllNetworkInterfaces"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ScanSetting_SelectedNetworkInterface_PhysicalAddress {
            get {
                return ((string)(this["ScanSetting_SelectedNetworkInterface_PhysicalAddress"]));
            }
            set {
                this["ScanSetting_SelectedNetworkInterface_PhysicalAddress"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://{0}/")]
        public string ModuleWebAddressFromIPAddress_Format {
            get {
                return ((string)(this["ModuleWebAddressFromIPAddress_Format"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:05")]
        public global::System.TimeSpan DefaultCommandTimeout {
            get {
                return ((global::System.TimeSpan)(this["DefaultCommandTimeout"]));
            }
            set {
                this["DefaultCommandTimeout"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Device patterns and image paths.xml")]
        public string DevicePatternsAndImagePathRelativeFileName {
            get {
                return ((string)(this["DevicePatternsAndImagePathRelativeFileName"]));
            }
        }
    }
}
