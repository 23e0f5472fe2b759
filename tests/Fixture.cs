using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The libraries keep their data under the program folder (data\, Logs\): each test starts from none.
    /// </summary>
    public abstract class CleanBase
    {
        protected static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        protected CleanBase()
        {
            foreach (var d in new[] { "data", "Logs" })
                if (Directory.Exists(Path.Combine(Base, d))) Directory.Delete(Path.Combine(Base, d), true);
            BELRETIA.Config.Library.AutoBackConfig.BELRETIAPath = Base;
        }

        protected static string NewFolder()
        {
            var p = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(p);
            return p;
        }
    }
}
