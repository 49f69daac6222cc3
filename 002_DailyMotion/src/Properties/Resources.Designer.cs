namespace DailyMotion.Properties {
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
                    resourceMan = new global::System.Resources.ResourceManager("DailyMotion.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>The Dailymotion API client id (a placeholder; setting DMAPIKEY overrides it).</summary>
        internal static string ApiKey {
            get { return ResourceManager.GetString("ApiKey"); }
        }

        /// <summary>The Dailymotion API client secret (a placeholder; setting DMAPISECRET overrides it).</summary>
        internal static string ApiSecret {
            get { return ResourceManager.GetString("ApiSecret"); }
        }
    }
}
