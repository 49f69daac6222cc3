namespace FacebookLive.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        internal Resources() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("FacebookLive.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static System.Drawing.Bitmap fblive_16 {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("fblive_16", Culture))); }
        }

        internal static System.Drawing.Bitmap fblive_128_1 {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("fblive_128_1", Culture))); }
        }

        internal static System.Drawing.Bitmap icon_questionmark {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("icon_questionmark", Culture))); }
        }

        internal static string lblSwitchAccount {
            get { return ResourceManager.GetString("lblSwitchAccount", Culture); }
        }

        internal static string lblDeauthorize {
            get { return ResourceManager.GetString("lblDeauthorize", Culture); }
        }

        internal static string lblClickAuthorize {
            get { return ResourceManager.GetString("lblClickAuthorize", Culture); }
        }

        internal static string lblRequiresPermission {
            get { return ResourceManager.GetString("lblRequiresPermission", Culture); }
        }
    }
}
