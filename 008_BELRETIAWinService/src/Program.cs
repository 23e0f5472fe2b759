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
            ServiceBase.Run(new WinService());
        }
    }
}
