/*
 * Runs an ASP.NET Core Kestrel web host on the IPv4 loopback address. It serves the MCP Streamable
 * HTTP endpoint at /mcp and a plain-text /health check, uses RpMcpTools as the tool set, and
 * registers the given IDocumentDirectory as a singleton. One static instance is guarded by
 * START_LOCK: EnsureStarted builds and starts a host only when none exists, and EnsureStopped
 * stops it and clears the slot. McpFrontEnd calls these two around its polling loop. Start scans
 * upward from a port until one binds, then records the address and writes a JSON discovery file
 * with the URL, process id and version; Stop deletes that file before shutting the host down.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Quaratia.Constants;
using Quaratia.IO;
using Quaratia.Platform;
using Quaratia.McpServer.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Quaratia.McpServer.Hosting
{
    /// <summary>
    /// Hosts the Quaratia RP MCP (Model Context Protocol) server: the Streamable HTTP transport plus the
    /// RP tool set. The server is stateless and backed by an IDocumentDirectory.
    ///
    /// The discovery file lets MCP clients find the server.
    /// </summary>
    public class McpHost
    {
        /// <summary>
        /// This is the default port for EnsureStarted. With MAX_PORT_ATTEMPTS at 20, the scan
        /// covers 41414 through 41433.
        /// </summary>
        public const int DEFAULT_PORT = 41414;
        private const int MAX_PORT_ATTEMPTS = 20;

        private static readonly object START_LOCK = new object();
        /// <summary>
        /// Stays null after a failed start, so a later EnsureStarted call tries again.
        /// </summary>
        private static McpHost INSTANCE;

        private IWebHost _Host;

        public Uri Address { get; private set; }

        /// <summary>
        /// Platform-independent location of the discovery file.
        /// </summary>
        public static string DiscoveryFilePath
        {
            get
            {
                return Path.Combine(
                    AxPlatform.ApplicationFiles.ApplicationData,
                    "mcp-server.json");
            }
        }

        /// <summary>
        /// Starts the MCP server if it is not already running. Failures are logged.
        /// </summary>
        public static void EnsureStarted(IDocumentDirectory directory, int port = DEFAULT_PORT)
        {
            lock (START_LOCK)
            {
                if (INSTANCE != null)
                {
                    return;
                }
                McpHost host = new McpHost();
                try
                {
                    host.Start(directory, port);
                    // Assigned only after Start returns. If Start throws, the host is not kept,
                    // and the error is logged rather than rethrown, so callers cannot tell from
                    // this call whether the server is running.
                    INSTANCE = host;
                }
                catch (Exception ex)
                {
                    Logging.LogError($"Failed to start MCP server: {ex}");
                }
            }
        }

        /// <summary>
        /// Stops the MCP server if it is running.
        /// </summary>
        public static void EnsureStopped()
        {
            lock (START_LOCK)
            {
                if (INSTANCE == null)
                {
                    return;
                }
                try
                {
                    INSTANCE.Stop();
                }
                catch (Exception ex)
                {
                    Logging.LogError($"Failed to stop MCP server: {ex}");
                }
                // Cleared even when Stop threw, so the next EnsureStarted builds a fresh host.
                INSTANCE = null;
            }
        }

        public void Start(IDocumentDirectory directory, int startPort)
        {
            for (int attempt = 0; attempt < MAX_PORT_ATTEMPTS; attempt++)
            {
                // Example: with startPort 41414 and the first two ports taken, attempts 0 and 1
                // fail and attempt 2 binds 41416.
                int port = startPort + attempt;
                IWebHost host = new WebHostBuilder()
                    .UseKestrel(options =>
                    {
                        options.AddServerHeader = false;
                        options.Listen(new IPEndPoint(IPAddress.Loopback, port));
                    })
                    .ConfigureServices(services =>
                    {
                        services.AddRouting();
                        // Registered for the MCP services to resolve, and shared by every request.
                        services.AddSingleton(directory);
                        services.AddMcpServer(options =>
                            {
                                options.ServerInfo = new Implementation
                                {
                                    Name = "Quaratia RP",
                                    Version = AxConstants.ASSEMBLY_VERSION.ToString()
                                };
                            })
                            .WithHttpTransport(options => options.Stateless = true)
                            .WithTools<RpMcpTools>();
                    })
                    .Configure(app =>
                    {
                        // Added before UseRouting, so a request with a rejected Host header never
                        // reaches /health or /mcp.
                        app.Use(RequireLocalHost);
                        app.UseRouting();
                        app.UseEndpoints(endpoints =>
                        {
                            endpoints.MapGet("/health", context => context.Response.WriteAsync("ok"));
                            endpoints.MapMcp("/mcp");
                        });
                    })
                    .Build();

                try
                {
                    // Blocks synchronously until Kestrel has bound the port, so an address
                    // conflict surfaces here as an exception.
                    host.StartAsync().GetAwaiter().GetResult();
                    _Host = host;
                    // Built from the port that actually bound, which may differ from startPort.
                    Address = new Uri($"http://127.0.0.1:{port}/mcp");
                    WriteDiscoveryFile();
                    Logging.LogPost($"MCP server listening at {Address}");
                    return;
                }
                catch (IOException ex) when (ex.InnerException is AddressInUseException)
                {
                    // Disposes the host that failed to bind before the loop tries the next port.
                    // Any other exception escapes the loop and the method.
                    host.Dispose();
                }
            }

            // Reached only after all 20 ports reported address-in-use. Example: 41414-41433 for
            // the default port.
            throw new Exception($"MCP server start failed: no available port in {startPort}-{startPort + MAX_PORT_ATTEMPTS - 1}.");
        }

        /// <summary>
        /// The transport is loopback-only (127.0.0.1), but requests are refused if the Host header
        /// is not a loopback host. This blocks DNS rebinding: a malicious page could otherwise point
        /// a hostname at 127.0.0.1 and drive the server from the user's browser.
        /// </summary>
        private static Task RequireLocalHost(HttpContext context, RequestDelegate next)
        {
            // Host.Host excludes the port, so "localhost:41416" compares as "localhost". The
            // comparisons are exact and case-sensitive, so a header of "LOCALHOST" is refused.
            string host = context.Request.Host.Host;
            if (host != "localhost" && host != "127.0.0.1" && host != "[::1]")
            {
                // Ends the pipeline with status 403 and an empty body, without calling next.
                context.Response.StatusCode = 403;
                return Task.CompletedTask;
            }
            return next(context);
        }

        private void WriteDiscoveryFile()
        {
            try
            {
                DiscoveryInfo info = new DiscoveryInfo
                {
                    Url = Address.ToString(),
                    Pid = Environment.ProcessId,
                    Version = AxConstants.ASSEMBLY_VERSION.ToString()
                };
                // Runs after the port has bound, so the file records the real URL. Any existing
                // file is overwritten, and a failure here is only logged while the server keeps
                // running.
                File.WriteAllText(DiscoveryFilePath, McpJson.Serialize(info));
            }
            catch (Exception ex)
            {
                Logging.LogError($"Failed to write MCP discovery file: {ex}");
            }
        }

        public void Stop()
        {
            try
            {
                // Delete errors are swallowed so that the host still gets stopped.
                if (File.Exists(DiscoveryFilePath))
                {
                    File.Delete(DiscoveryFilePath);
                }
            }
            catch
            {
            }
            if (_Host != null)
            {
                // StopAsync is given two seconds to shut the host down before the host is
                // disposed.
                _Host.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
                _Host.Dispose();
                _Host = null;
            }
        }

        [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
        private class DiscoveryInfo
        {
            public string Url { get; set; }
            public int Pid { get; set; }
            public string Version { get; set; }
        }
    }
}
