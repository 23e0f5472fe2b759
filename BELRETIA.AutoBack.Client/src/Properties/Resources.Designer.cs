namespace BELRETIA.AutoBack.Client.Properties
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BELRETIA.AutoBack.Client.Properties.Resources", typeof(Resources).Assembly);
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

        internal static System.Drawing.Bitmap about_bg
        {
            get
            {
                object obj = ResourceManager.GetObject("about_bg", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap about_btn_bg
        {
            get
            {
                object obj = ResourceManager.GetObject("about_btn_bg", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.IO.UnmanagedMemoryStream backupsound
        {
            get
            {
                return ResourceManager.GetStream("backupsound", resourceCulture);
            }
        }

        internal static System.Drawing.Bitmap btn4_bga
        {
            get
            {
                object obj = ResourceManager.GetObject("btn4_bga", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap checked_green
        {
            get
            {
                object obj = ResourceManager.GetObject("checked_green", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap close_radbg
        {
            get
            {
                object obj = ResourceManager.GetObject("close_radbg", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap config
        {
            get
            {
                object obj = ResourceManager.GetObject("config", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap database_setting
        {
            get
            {
                object obj = ResourceManager.GetObject("database_setting", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Icon database_setting_ico
        {
            get
            {
                object obj = ResourceManager.GetObject("database_setting_ico", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static string DesKey
        {
            get
            {
                return ResourceManager.GetString("DesKey", resourceCulture);
            }
        }

        internal static System.Drawing.Icon file_download_48
        {
            get
            {
                object obj = ResourceManager.GetObject("file_download_48", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Bitmap formhide
        {
            get
            {
                object obj = ResourceManager.GetObject("formhide", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap formleftbg
        {
            get
            {
                object obj = ResourceManager.GetObject("formleftbg", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap img_close
        {
            get
            {
                object obj = ResourceManager.GetObject("img_close", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap infos_blue
        {
            get
            {
                object obj = ResourceManager.GetObject("infos_blue", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap left
        {
            get
            {
                object obj = ResourceManager.GetObject("left", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap left_b
        {
            get
            {
                object obj = ResourceManager.GetObject("left_b", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap menu
        {
            get
            {
                object obj = ResourceManager.GetObject("menu", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap mp_qrcode
        {
            get
            {
                object obj = ResourceManager.GetObject("mp_qrcode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap qrcode
        {
            get
            {
                object obj = ResourceManager.GetObject("qrcode", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap refresh
        {
            get
            {
                object obj = ResourceManager.GetObject("refresh", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap refresh2
        {
            get
            {
                object obj = ResourceManager.GetObject("refresh2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static string RemoteDesKey
        {
            get
            {
                return ResourceManager.GetString("RemoteDesKey", resourceCulture);
            }
        }

        internal static string RemoteRsaPublickey
        {
            get
            {
                return ResourceManager.GetString("RemoteRsaPublickey", resourceCulture);
            }
        }

        internal static System.Drawing.Bitmap right
        {
            get
            {
                object obj = ResourceManager.GetObject("right", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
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

        internal static System.IO.UnmanagedMemoryStream sound_backupfail
        {
            get
            {
                return ResourceManager.GetStream("sound_backupfail", resourceCulture);
            }
        }

        internal static System.IO.UnmanagedMemoryStream sound_unline
        {
            get
            {
                return ResourceManager.GetStream("sound_unline", resourceCulture);
            }
        }

        internal static System.Drawing.Bitmap start
        {
            get
            {
                object obj = ResourceManager.GetObject("start", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap stop
        {
            get
            {
                object obj = ResourceManager.GetObject("stop", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Icon taskbar_ico_green
        {
            get
            {
                object obj = ResourceManager.GetObject("taskbar_ico_green", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon taskbar_ico_rad
        {
            get
            {
                object obj = ResourceManager.GetObject("taskbar_ico_rad", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon taskbar_ico_yellow
        {
            get
            {
                object obj = ResourceManager.GetObject("taskbar_ico_yellow", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon Uninstall_48
        {
            get
            {
                object obj = ResourceManager.GetObject("Uninstall_48", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Bitmap website
        {
            get
            {
                object obj = ResourceManager.GetObject("website", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Icon writefile
        {
            get
            {
                object obj = ResourceManager.GetObject("writefile", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Bitmap zyb_status_green
        {
            get
            {
                object obj = ResourceManager.GetObject("zyb_status_green", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap zyb_status_red
        {
            get
            {
                object obj = ResourceManager.GetObject("zyb_status_red", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap zyb_status_yellow
        {
            get
            {
                object obj = ResourceManager.GetObject("zyb_status_yellow", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap 帐友通2
        {
            get
            {
                object obj = ResourceManager.GetObject("帐友通2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap 美术图形
        {
            get
            {
                object obj = ResourceManager.GetObject("美术图形", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
