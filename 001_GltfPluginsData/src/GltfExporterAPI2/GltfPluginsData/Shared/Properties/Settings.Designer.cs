#pragma warning disable CS1591

namespace GltfPluginsData.GltfExporterAPI2.GltfPluginsData.Shared.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.8.1.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1990-10-23")]
        public global::System.DateTime TimeStamp
        {
            get
            {
                return ((global::System.DateTime)(this["TimeStamp"]));
            }
            set
            {
                this["TimeStamp"] = value;
            }
        }
    }
}

#pragma warning restore CS1591
