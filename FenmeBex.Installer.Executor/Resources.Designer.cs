namespace FenmeBex.Installer.Executor {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("FenmeBex.Installer.Executor.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        internal static string StrError {
            get {
                return ResourceManager.GetString("StrError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The installer must be run with administrator rights..
        /// </summary>
        internal static string StrErrorAdminRequired {
            get {
                return ResourceManager.GetString("StrErrorAdminRequired", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You have no permissions to create the installer window..
        /// </summary>
        internal static string StrErrorNoPermissionsForMainForm {
            get {
                return ResourceManager.GetString("StrErrorNoPermissionsForMainForm", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The installer cannot start: {2}{1}{1}See {0} for details..
        /// </summary>
        internal static string StrErrorUnhandledException {
            get {
                return ResourceManager.GetString("StrErrorUnhandledException", resourceCulture);
            }
        }
    }
}
