/*
 * Runs the MCP tools end to end: a fixture starts McpHost over a ProxyDocumentDirectory that finds
 * editor instances through discovery, and it connects the SDK client to the URL in the discovery
 * file. McpToolsTests share that one client through IClassFixture. Each test sends arguments as
 * anonymous objects turned into dictionaries, then parses the JSON text of the result with
 * McpJson. McpFrontEndTests needs no fixture: it builds proxies over hand-made instance lists to
 * check how "active" is resolved, and checks how McpFrontEnd.Run exits.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Quaratia.McpServer.Dto;
using Quaratia.McpServer.Hosting;
using Xunit;

namespace Quaratia.McpServer.Tests
{
    /// <summary>
    /// The front end as the program joins it: its discovery, ProxyDocumentDirectory and McpHost,
    /// over this process's editor instance, called with the MCP SDK's own client.
    /// </summary>
    public sealed class McpFrontEndFixture : IAsyncLifetime
    {
        /// <summary>
        /// Set only in InitializeAsync and disposed in DisposeAsync.
        /// </summary>
        public McpClient Client { get; private set; }

        /// <summary>
        /// The order matters: the editor instance must be running before the proxy can find it, and
        /// the host must be running before the discovery file can be read.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Reading the lazy port starts this process's DocApiHost; the value itself is not
            // needed.
            _ = Sample.DocApiPort;
            // The discovery method is passed itself rather than a snapshot, so the proxy searches
            // for instances when it needs them.
            McpHost.EnsureStarted(new ProxyDocumentDirectory(McpFrontEndProgram.Discover));
            using var discovery = JsonDocument.Parse(File.ReadAllText(McpHost.DiscoveryFilePath));
            var endpoint = new Uri(discovery.RootElement.GetProperty("url").GetString());
            Client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = endpoint }));
        }

        /// <summary>
        /// The client is disposed before the host is stopped, so it does not lose its server
        /// mid-close.
        /// </summary>
        public async Task DisposeAsync()
        {
            await Client.DisposeAsync();
            McpHost.EnsureStopped();
        }
    }

    public class McpToolsTests : IClassFixture<McpFrontEndFixture>
    {
        readonly McpClient _Client;

        public McpToolsTests(McpFrontEndFixture fixture)
        {
            _Client = fixture.Client;
        }

        static readonly string HOME = Sample.HOME.ToString();

        /// <summary>
        /// The JSON round trip turns an anonymous object into a name-to-value dictionary, using its
        /// property names as the argument keys; null sends no arguments.
        /// </summary>
        async Task<CallToolResult> Call(string tool, object arguments = null)
            => await _Client.CallToolAsync(tool, arguments == null ? null
                : JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(arguments)));

        /// <summary>
        /// Expects exactly one text block and no error; IsError != true also accepts a null flag,
        /// and the text becomes the failure message.
        /// </summary>
        async Task<string> CallText(string tool, object arguments)
        {
            var result = await Call(tool, arguments);
            string text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
            Assert.True(result.IsError != true, text);
            return text;
        }

        /// <summary>
        /// Parses the text with the server's own JSON settings, so its camelCase keys map back onto
        /// the DTOs.
        /// </summary>
        async Task<T> CallJson<T>(string tool, object arguments) => McpJson.Deserialize<T>(await CallText(tool, arguments));

        [Fact]
        public async Task ListDocuments()
        {
            // Passes null, because the tool takes no arguments.
            string text = await CallText("list_documents", null);
            // The keys are the camelCase ones that the tool descriptions name.
            Assert.Contains("\"documentId\":", text);
            Assert.Contains("\"fileName\":\"sample.rp.json\",", text);
            Assert.Contains("\"isActive\":false", text);
        }

        /// <summary>
        /// "active" stands for the active document; Home is the first child of the first sitemap
        /// folder.
        /// </summary>
        [Fact]
        public async Task GetSitemap()
            => Assert.Equal("Home", (await CallJson<SitemapDto>("get_sitemap", new { documentId = "active" })).Pages[0].Children[0].Name);

        [Fact]
        public async Task ListComponents()
            => Assert.Equal("Header", (await CallJson<ComponentsDto>("list_components", new { documentId = "active" })).Components[0].Children[0].Name);

        [Fact]
        public async Task GetPage()
        {
            // maxDepth 0 keeps the tree flat, while includeStyle still fills in Title's style.
            string text = await CallText("get_page", new { documentId = "active", pageId = HOME, maxDepth = 0, includeStyle = true });
            var page = McpJson.Deserialize<DiagramDto>(text);
            Assert.Equal(("Home", "page", "Arial"), (page.Name, page.Type, page.Widgets[0].Style.FontName));
            // Null members are left out.
            Assert.DoesNotContain("truncated", text);
            Assert.DoesNotContain("null", text);
        }

        [Fact]
        public async Task GetDiagram()
        {
            // State 1 of the Home panel holds only Greeting.
            var state = await CallJson<DiagramDto>("get_diagram", new { documentId = "active", packageId = HOME, diagramId = Sample.STATE_1.ToString() });
            Assert.Equal("Greeting", Assert.Single(state.Widgets).Name);
        }

        [Fact]
        public async Task GetInteractions()
        {
            // Title's second action in its first case is the SetText action.
            var title = await CallJson<InteractionsDto>("get_interactions", new { documentId = "active", packageId = HOME, widgetPath = Sample.Widget(1).ToString() });
            Assert.Equal("SetText", title.Events[0].Cases[0].Actions[1].Type);
        }

        [Fact]
        public async Task GetAnnotations()
        {
            var notes = await CallJson<AnnotationsDto>("get_annotations", new { documentId = "active", pageId = HOME });
            Assert.Equal("Landing page", notes.PageNotes[0].Values["Purpose"]);
            // Three notes: Title, the Header instance and Greeting inside state 1.
            Assert.Equal(3, notes.WidgetNotes.Count);
        }

        [Fact]
        public async Task GetWidgetImage()
        {
            // A successful image result has two blocks: a caption text first, then the image.
            var result = await Call("get_widget_image", new { documentId = "active", packageId = HOME, widgetPath = Sample.Widget(2).ToString() });
            Assert.Contains("'Logo'", Assert.IsType<TextContentBlock>(result.Content[0]).Text);
            var image = Assert.IsType<ImageContentBlock>(result.Content[1]);
            Assert.Equal("image/png", image.MimeType);
            Assert.Equal(Sample.Open().Images["img1"], image.DecodedData.ToArray());
        }

        [Fact]
        public async Task GetScreenshot()
        {
            // No size limit is given, and the single selected Title widget comes back at its own
            // 300x40 size.
            var result = await Call("get_screenshot", new { documentId = "active", packageId = HOME, widgetIds = new[] { Sample.Widget(1).ToString() } });
            var image = Assert.IsType<ImageContentBlock>(result.Content[1]);
            Assert.Equal((300, 40), Sample.PngSize(image.DecodedData.ToArray()));
        }

        [Fact]
        public async Task GetSelection()
        {
            var selection = await CallJson<SelectionDto>("get_selection", new { documentId = "active" });
            Assert.Equal(HOME, selection.PackageId);
            // The selection reports Title and Logo in that order.
            Assert.Equal(new[] { "Title", "Logo" }, selection.Widgets.Select(w => w.Name));
        }

        [Fact]
        public async Task BadArguments_AreToolErrorsNamingTheFault()
        {
            // Local helper: the error comes back as a result with IsError set, not as a thrown
            // exception, with its message in the first text block.
            async Task Fails(string message, string tool, object arguments)
            {
                var result = await Call(tool, arguments);
                Assert.True(result.IsError);
                Assert.Contains(message, Assert.IsType<TextContentBlock>(result.Content[0]).Text);
            }

            await Fails("No open document with id 'gone'", "get_sitemap", new { documentId = "gone" });
            await Fails("'xyz' is not a valid pageId", "get_page", new { documentId = "active", pageId = "xyz" });
        }
    }

    public class McpFrontEndTests
    {
        [Fact]
        public void Active_IsTheFlaggedInstanceElseTheFirstFound()
        {
            // Starts this process's instance so that the "live" entry answers.
            int port = Sample.DocApiPort;
            // Port 1 answers nothing: resolving to it fails.
            var live = new DocApiInstance { Port = port, DocToken = "live" };
            var dead = new DocApiInstance { Port = 1, DocToken = "dead" };

            // The dead instance is listed first, but the flagged instance wins.
            var flagged = new ProxyDocumentDirectory(() => new[] { dead, new DocApiInstance { Port = port, DocToken = "live", IsActive = true } });
            Assert.NotNull(flagged.GetSitemap(DocumentIds.ACTIVE));

            // With no flag, the first instance found is used, here the live one.
            var unflagged = new ProxyDocumentDirectory(() => new[] { live, dead });
            Assert.NotNull(unflagged.GetSitemap(DocumentIds.ACTIVE));
            // Asking for the id "dead", which is the dead instance's DocToken, fails because
            // nothing answers on its port.
            Assert.Contains("no longer reachable", Assert.Throws<McpToolException>(() => unflagged.GetSitemap("dead")).Message);

            // An empty instance list is reported as no open documents.
            Assert.Contains("No documents are open", Assert.Throws<McpToolException>(
                () => new ProxyDocumentDirectory(() => new DocApiInstance[0]).GetSitemap(DocumentIds.ACTIVE)).Message);
        }

        [Fact]
        public void Run_ExitsWithZeroWhenTheSettingIsOff()
        {
            // With the last function returning false, Run returns 0 and writes no discovery file.
            Assert.Equal(0, McpFrontEnd.Run(McpHost.DEFAULT_PORT, () => new DocApiInstance[0], () => 1, () => false));
            Assert.False(File.Exists(McpHost.DiscoveryFilePath));
        }
    }
}
