using System;
using System.Threading;
using Quaratia.IO;

namespace Quaratia.McpServer.Hosting
{
    /// <summary>
    /// The MCP front end process. This process runs in the background and hosts the MCP server.
    /// It monitors the number of live RP instances, and terminates when it hasn't found any for
    /// two polls in a row, or when the setting is turned off.
    ///
    /// At startup the MCP address is written to the discovery file.
    /// </summary>
    public static class McpFrontEnd
    {
        private const string MUTEX_NAME = @"Local\QuaratiaRpMcpServer";

        private static readonly TimeSpan POLL_INTERVAL = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MUTEX_WAIT = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Polls every 5 seconds; two empty polls in a row means about 10 to 15 seconds with no
        /// instances before exit, so a brief gap while an instance restarts does not stop the
        /// server.
        /// </summary>
        public static int Run(int port, Func<System.Collections.Generic.IReadOnlyList<DocApiInstance>> discover,
            Func<int> countInstances, Func<bool> stillEnabled)
        {
            // The named mutex in the Local namespace allows one front end per session; if it is
            // already held, this copy waits up to 10 seconds, then exits with 0.
            using (Mutex mutex = new Mutex(true, MUTEX_NAME, out bool owned))
            {
                if (!owned && !WaitForMutex(mutex))
                {
                    Logging.LogPost("MCP front end already running; exiting.");
                    return 0;
                }
                try
                {
                    McpHost.EnsureStarted(new ProxyDocumentDirectory(discover), port);
                    int emptyPolls = 0;
                    while (emptyPolls < 2)
                    {
                        Thread.Sleep(POLL_INTERVAL);
                        if (!stillEnabled())
                        {
                            Logging.LogPost("MCP server disabled in settings; MCP front end exiting.");
                            return 0;
                        }
                        try
                        {
                            // A failed count leaves emptyPolls unchanged, so an error neither
                            // brings the exit closer nor resets the streak.
                            emptyPolls = countInstances() == 0 ? emptyPolls + 1 : 0;
                        }
                        catch (Exception ex)
                        {
                            Logging.LogError($"MCP front end instance count failed: {ex}");
                        }
                    }
                    Logging.LogPost("No RP instances remain; MCP front end exiting.");
                    return 0;
                }
                finally
                {
                    // The host is stopped before the mutex is released, so a waiting copy cannot
                    // start while this one still holds the port or discovery file.
                    McpHost.EnsureStopped();
                    mutex.ReleaseMutex();
                }
            }
        }

        private static bool WaitForMutex(Mutex mutex)
        {
            try
            {
                return mutex.WaitOne(MUTEX_WAIT);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the copy proceeds as the
                // owner.
                return true;
            }
        }
    }
}
