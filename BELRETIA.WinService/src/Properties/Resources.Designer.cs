namespace BELRETIA.WinService.Properties
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), System.Diagnostics.DebuggerNonUserCodeAttribute(), System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BELRETIA.WinService.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string DesKey
        {
            get
            {
                return ResourceManager.GetString("DesKey", resourceCulture);
            }
        }

        internal static string OSKeyId
        {
            get
            {
                return ResourceManager.GetString("OSKeyId", resourceCulture);
            }
        }

        internal static string OSKeyId2
        {
            get
            {
                return ResourceManager.GetString("OSKeyId2", resourceCulture);
            }
        }

        internal static string OSSecert2
        {
            get
            {
                return ResourceManager.GetString("OSSecert2", resourceCulture);
            }
        }

        internal static string OSSecret
        {
            get
            {
                return ResourceManager.GetString("OSSecret", resourceCulture);
            }
        }

        internal static string RemoteDesKey
        {
            get
            {
                return ResourceManager.GetString("RemoteDesKey", resourceCulture);
            }
        }

        internal static string RSAPrivateKey
        {
            get
            {
                return ResourceManager.GetString("RSAPrivateKey", resourceCulture);
            }
        }

        internal static string RSAPublicKey
        {
            get
            {
                return ResourceManager.GetString("RSAPublicKey", resourceCulture);
            }
        }
    }
}
