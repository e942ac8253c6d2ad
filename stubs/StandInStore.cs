// Stand-in code, not Microsoft's: where the stand-in Analysis Services and Integration Services
// servers keep their state. Each server is a folder under the root that the environment variable
// STANDIN_ROOT names (by default "standin-servers" under the system's temp folder).
using System;
using System.IO;

namespace StandIns
{
    internal static class StandInStore
    {
        /// <summary>
        /// The folder of the named server of one kind ("olap" or "ssis"), created when missing.
        /// </summary>
        internal static string ServerFolder(string Kind, string ServerName)
        {
            if (string.IsNullOrEmpty(ServerName))
            {
                throw new ArgumentException("A server name is required.");
            }

            string root = Environment.GetEnvironmentVariable("STANDIN_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "standin-servers");
            }

            string folder = Path.Combine(root, Kind, Uri.EscapeDataString(ServerName));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
