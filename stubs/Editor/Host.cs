// Stand-in for the editor (host program): its logging, version constant and application-data
// folder. The editor itself is not rebuilt; these let the MCP server's code run beside it.
using System;
using System.IO;

namespace Quaratia.IO
{
    public static class Logging
    {
        public static void LogPost(string message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

namespace Quaratia.Constants
{
    public static class AxConstants
    {
        public static readonly Version ASSEMBLY_VERSION = typeof(AxConstants).Assembly.GetName().Version;
    }
}

namespace Quaratia.Platform
{
    public static class AxPlatform
    {
        public static ApplicationFolders ApplicationFiles { get; } = new ApplicationFolders();
    }

    public class ApplicationFolders
    {
        /// <summary>
        /// The editor's per-user folder, created when first asked for.
        /// </summary>
        public string ApplicationData
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quaratia RP");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
