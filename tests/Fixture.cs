using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BackEnd.Tests.LibrariesFirst", "BackEnd.Tests")]

namespace BackEnd.Tests
{
    /// <summary>
    /// The libraries' tests run first: the service's work goes on in the background after a test
    /// (timers, tasks) and writes the same settings and logs. The order does not hang on the
    /// checkout's path, as xunit's own does.
    /// </summary>
    public class LibrariesFirst : ITestCollectionOrderer
    {
        static readonly string[] Libraries = { "ConfigTests", "DbTests", "SqlTests", "UtilityTests" };

        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => Libraries.Any(c.DisplayName.EndsWith) ? 0 : 1).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The libraries keep their data under the program folder (data\, Logs\): each test starts from none.
    /// </summary>
    public abstract class CleanBase
    {
        protected static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The key's drive folder (LiteDBHelper.BELRETIAPath) of this test.
        /// </summary>
        protected readonly string Drive;

        static CleanBase()
        {
            // The service's own tasks and timers block pool threads (sleeps, HTTP waits) and go on
            // after a test: enough threads are kept ready that they do not starve later tests.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
        }

        protected CleanBase()
        {
            foreach (var d in new[] { "data", "Logs" })
                for (var i = 0; i < 5 && Directory.Exists(Path.Combine(Base, d)); i++)
                {
                    // a background step of an earlier test may still be writing there
                    try { Directory.Delete(Path.Combine(Base, d), true); }
                    catch (IOException) { System.Threading.Thread.Sleep(200); }
                }
            BELRETIA.Config.Library.AutoBackConfig.BELRETIAPath = Base;
            Drive = NewFolder();
            BELRETIA.DB.Library.LiteDBHelper.BELRETIAPath = Drive;
            BELRETIA.USBPlus.Library.BELRETIAPlusHandler.DeviceFolder = null;
        }

        /// <summary>
        /// What the program's log files of that kind ("Log-", "RunLog-") hold so far.
        /// </summary>
        protected static string LogText(string prefix)
        {
            return !Directory.Exists(Base + "Logs") ? "" : string.Concat(Directory.GetFiles(Base + "Logs", prefix + "*").Select(File.ReadAllText));
        }

        internal static string NewFolder()
        {
            var p = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(p);
            return p;
        }
    }
}
