using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace BELRETIA.WinService
{
    static class Program
    {
        /// <summary>
        /// 服务的主入口点
        /// </summary>
        static void Main()
        {
            // The code joins BaseDirectory with relative names ("data\\", "Logs\\"), which needs the
            // trailing separator that Windows always gives. Mono's service host sets the domain's
            // base without it, so it is added here to the domain's own setup.
            var domain = AppDomain.CurrentDomain;
            if (!domain.BaseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                var setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance);
                ((AppDomainSetup)setup.GetValue(domain, null)).ApplicationBase = domain.BaseDirectory + Path.DirectorySeparatorChar;
            }
            ServiceBase.Run(new WinService());
        }
    }
}
