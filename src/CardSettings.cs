/*
 * Holds the application-scoped settings the console program reads: a default reader name, three
 * secure-channel keys as hex strings, a key version, a security level, a diversification flag, and
 * an applet load file with its install parameters. Each property reads its value through the
 * ApplicationSettingsBase indexer. When the configuration supplies no value, the value in the
 * property's DefaultSettingValue attribute is used. No property has a setter, so the program
 * cannot change these values at run time. All callers share the one instance exposed by Default.
 */
using System.Configuration;

namespace MonoScriptor
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class CardSettings : global::System.Configuration.ApplicationSettingsBase
    {

        /// <summary>
        /// Synchronized wraps the settings object so that concurrent indexer reads on this shared
        /// instance are serialized.
        /// </summary>
        private static CardSettings defaultInstance = ((CardSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new CardSettings())));

        public static CardSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The AUT key as a hex string, turned into bytes by Common.Util.HexToBin only when
        /// openchannel is given no arguments. AUT, MAC and KEK share the same default string.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("47454D5850524553534F53414D504C45")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AUT
        {
            get
            {
                return ((string)(this["AUT"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("47454D5850524553534F53414D504C45")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MAC
        {
            get
            {
                return ((string)(this["MAC"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("47454D5850524553534F53414D504C45")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string KEK
        {
            get
            {
                return ((string)(this["KEK"]));
            }
        }

        /// <summary>
        /// Passed as the diversification flag to OpenSecureChannel by a bare openchannel.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool Diversify
        {
            get
            {
                return ((bool)(this["Diversify"]));
            }
        }

        /// <summary>
        /// The indexer returns an object, so the stored value must unbox as a byte; another numeric
        /// type would throw InvalidCastException.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public byte KeyVersion
        {
            get
            {
                return ((byte)(this["KeyVersion"]));
            }
        }

        /// <summary>
        /// Read only by the loadapplet command, together with AppletParams.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("HSM.cap")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AppletLoadFile
        {
            get
            {
                return ((string)(this["AppletLoadFile"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1234")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AppletParams
        {
            get
            {
                return ((string)(this["AppletParams"]));
            }
        }

        /// <summary>
        /// The empty default makes Program list the readers and prompt for one instead of
        /// connecting by name.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ReaderName
        {
            get
            {
                return ((string)(this["ReaderName"]));
            }
        }

        /// <summary>
        /// The level passed to OpenSecureChannel by a bare openchannel.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public byte SecLevel
        {
            get
            {
                return ((byte)(this["SecLevel"]));
            }
        }
    }
}
