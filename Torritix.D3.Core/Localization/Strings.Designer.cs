namespace Torritix.D3.Core.Localization {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Torritix.D3.Core.Localization.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string DigitalDelivery {
            get {
                return ResourceManager.GetString("DigitalDelivery", resourceCulture);
            }
        }
        
        public static string DontUninstallButton {
            get {
                return ResourceManager.GetString("DontUninstallButton", resourceCulture);
            }
        }
        
        public static string MainText {
            get {
                return ResourceManager.GetString("MainText", resourceCulture);
            }
        }
        
        public static string UILauncherTextBody {
            get {
                return ResourceManager.GetString("UILauncherTextBody", resourceCulture);
            }
        }
        
        public static string UILauncherTextBodyAW {
            get {
                return ResourceManager.GetString("UILauncherTextBodyAW", resourceCulture);
            }
        }
        
        public static string UILauncherTextHeader {
            get {
                return ResourceManager.GetString("UILauncherTextHeader", resourceCulture);
            }
        }
        
        public static string UILauncherTextHeaderAW {
            get {
                return ResourceManager.GetString("UILauncherTextHeaderAW", resourceCulture);
            }
        }
        
        public static string UninstallButton {
            get {
                return ResourceManager.GetString("UninstallButton", resourceCulture);
            }
        }
    }
}
