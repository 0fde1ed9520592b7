#pragma warning disable 1591

namespace GARVAREN.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public Settings() {
        }
        
        public static Settings Default => defaultInstance;

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://sharepoint.example/_vti_bin/Copy.asmx")]
        public string GARVARENSharePoint_testpc1_qc_Copy_Copy {
            get {
                return ((string)(this["GARVARENSharePoint_testpc1_qc_Copy_Copy"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://sharepoint.example/_vti_bin/Lists.asmx")]
        public string GARVARENSharePoint_testpc1_qc_Lists_Lists {
            get {
                return ((string)(this["GARVARENSharePoint_testpc1_qc_Lists_Lists"]));
            }
        }
    }
}

#pragma warning restore 1591
