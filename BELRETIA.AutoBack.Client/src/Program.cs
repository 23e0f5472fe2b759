/*
 * Runs the Main form as one instance under administrator rights: an unelevated launch restarts
 * itself through the UAC prompt and exits, while an elevated one holds a named mutex while the
 * form runs.
 */
#region

using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using BELRETIA.Config.Library;
using BELRETIA.WinService.Logics;

#endregion

namespace BELRETIA.AutoBack.Client {
  internal static class Program {
    /// <summary>
    ///     应用程序的主入口点。
    /// </summary>
    [MTAThread]
    private static void Main(string[] args) {
      // The maximum is set first so the minimum of 10 stays within the cap of 30; a rejected value
      // makes either call return false rather than throw.
      ThreadPool.SetMaxThreads(30, 30);
      ThreadPool.SetMinThreads(10, 10);
      RunAsAdministrator(args);
    }

    private static void RunClient(string[] args) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      if (args == null || args.Length == 0)
        Client = new Main();
      else
        Client = new Main(args);

      Application.Run(Client);
    }

    private static void RunAsAdministrator(string[] args) {
      var windowsIdentity = WindowsIdentity.GetCurrent();
      if (windowsIdentity != null && new WindowsPrincipal(windowsIdentity).IsInRole(WindowsBuiltInRole.Administrator)) {
        bool result;
        // result is false when another process already made this name, meaning an instance is
        // running.
        var mutex = new Mutex(true, "BELRETIA.AutoBack.Client.exe", out result);
        if (!result)
          //系统里存在实例
          return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (args == null || args.Length == 0)
          Client = new Main();
        else
          Client = new Main(args);

        Application.Run(Client);
        // Keeps the mutex reachable until the form closes, so collection cannot release it early.
        GC.KeepAlive(mutex);
      } else {
        var process = new ProcessStartInfo { UseShellExecute = true, WorkingDirectory = Environment.CurrentDirectory, FileName = Application.ExecutablePath, Verb = "runas" };
        try {
          Process.Start(process);
        } catch {
          return;
        }
        Application.Exit();
      }
    }

    internal static Main Client { get; set; }

    internal static UserInfo CloudUserInfo { get; set; }
    internal static BELRETIACloudInfo BELRETIACloudInfo { get; set; }
  }
}
