/*
 * Starts McpHost over a local directory for the sample, then reads the discovery file it writes to
 * find the MCP URL and the owning process id. The test checks the health endpoint, and checks that
 * a request carrying another Host header is refused. Finally it stops the host and expects the
 * discovery file to be gone.
 */
using System.Net;
using System.Text.Json;
using Quaratia.McpServer.Hosting;
using Xunit;

namespace Quaratia.McpServer.Tests
{
    public class McpHostTests
    {
        [Fact]
        public async Task Start_ServesHealthOnLoopbackNamesAndWritesDiscoveryFileUntilStopped()
        {
            // The host is one per process, so it is stopped in finally even when an assertion
            // fails.
            McpHost.EnsureStarted(new LocalDocumentDirectory(Sample.Open()));
            try
            {
                using var discovery = JsonDocument.Parse(File.ReadAllText(McpHost.DiscoveryFilePath));
                var mcpUrl = new Uri(discovery.RootElement.GetProperty("url").GetString());
                Assert.Equal("/mcp", mcpUrl.AbsolutePath);
                Assert.Equal(Environment.ProcessId, discovery.RootElement.GetProperty("pid").GetInt32());

                using var http = new HttpClient();
                var health = new Uri(mcpUrl, "/health");
                Assert.Equal("ok", await http.GetStringAsync(health));
                var rebound = new HttpRequestMessage(HttpMethod.Get, health);
                // The request still goes to the loopback address, but its Host header names a
                // different host.
                rebound.Headers.Host = "attacker.example";
                Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(rebound)).StatusCode);
            }
            finally
            {
                McpHost.EnsureStopped();
            }
            // Stopping the host removes the discovery file.
            Assert.False(File.Exists(McpHost.DiscoveryFilePath));
        }
    }
}
