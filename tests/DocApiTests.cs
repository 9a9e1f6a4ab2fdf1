/*
 * Exercises the document directory through a ProxyDocumentDirectory that talks to this test
 * process's own DocApiHost over HTTP. The constructor starts that host through Sample.DocApiPort,
 * narrows discovery to its port and takes its only document id. Each test then calls a proxy
 * method and checks either the returned data or the McpToolException message.
 */
using Quaratia.McpServer.Hosting;
using Xunit;

namespace Quaratia.McpServer.Tests
{
    /// <summary>
    /// The in-process directory's own rules, reached through DocApiHost over HTTP as the front end
    /// reaches it.
    /// </summary>
    public class DocApiTests
    {
        /// <summary>
        /// Proxy limited to the one instance on this process's port, built fresh for each test.
        /// </summary>
        readonly ProxyDocumentDirectory _Proxy;
        /// <summary>
        /// Id of the single open document that the instance lists; every test in this class queries
        /// it.
        /// </summary>
        readonly string _DocumentId;

        /// <summary>
        /// Runs before each test; the host itself starts once per process because the port is held
        /// lazily.
        /// </summary>
        public DocApiTests()
        {
            int port = Sample.DocApiPort;
            // Other instances that discovery finds, such as running editors, are filtered out by
            // port, so the proxy only ever sees this process's host.
            _Proxy = new ProxyDocumentDirectory(() => McpFrontEndProgram.Discover().Where(i => i.Port == port).ToList());
            // Single() fails the test if the instance lists no document or more than one.
            _DocumentId = _Proxy.ListDocuments().Single().DocumentId;
        }

        [Fact]
        public void Interactions_OfPageAndOfWidgetInsideComponentInstance()
        {
            // A null widget path addresses the page itself, which has exactly one event.
            Assert.Equal("OnPageLoad", Assert.Single(_Proxy.GetInteractions(_DocumentId, Sample.HOME, null).Events).Type);

            // The slash-separated path steps from widget 8 (the Header instance) into widget 9
            // (Menu), which lives inside the Header component.
            var menu = _Proxy.GetInteractions(_DocumentId, Sample.HOME, $"{Sample.Widget(8)}/{Sample.Widget(9)}");
            // The reported widget id is the last segment of the path, not the instance id.
            Assert.Equal(Sample.Widget(9).ToString(), menu.WidgetId);
            Assert.Equal("Open Home", menu.Events.Single().Cases.Single().Actions.Single().Description);
        }

        [Fact]
        public void Diagram_FindsPanelStateByDiagramIdAndTellsComponents()
        {
            // STATE_2 is a panel state inside Home, reached by its diagram id under the Home
            // package.
            var state = _Proxy.GetDiagram(_DocumentId, Sample.HOME, Sample.STATE_2, null, false);
            Assert.Equal(("State 2", "state", Sample.STATE_2.ToString()), (state.Name, state.Type, state.DiagramId));
            Assert.Equal("Farewell", Assert.Single(state.Widgets).Name);

            // A component's own diagram comes back when no diagram id is given, and carries the
            // file name and document id.
            var header = _Proxy.GetDiagram(_DocumentId, Sample.HEADER, null, null, false);
            Assert.Equal(("component", "sample.rp.json", _DocumentId), (header.Type, header.FileName, header.DocumentId));
        }

        [Fact]
        public void WidgetImage_ReturnsWidgetOrBackgroundBytesWithCaption()
        {
            // Widget 2 is the Logo; its bytes must equal "img1" as stored in a freshly opened copy
            // of the sample.
            var logo = _Proxy.GetWidgetImage(_DocumentId, Sample.HOME, Sample.Widget(2).ToString(), null);
            Assert.Equal(Sample.Open().Images["img1"], logo.Data);
            Assert.Equal("image/png", logo.MimeType);
            Assert.Contains("'Logo'", logo.Description);

            // With neither a widget path nor a diagram id, the page background is returned
            // instead.
            var background = _Proxy.GetWidgetImage(_DocumentId, Sample.HOME, null, null);
            Assert.Equal(Sample.Open().Images["bg1"], background.Data);
            Assert.Contains("background of 'Home'", background.Description);
        }

        [Fact]
        public void Screenshot_OfWholeDiagramOrWidgetsWithinMaxDimension()
        {
            var page = _Proxy.GetScreenshot(_DocumentId, Sample.HOME, null, null, 400);
            Assert.Equal(("image/png", (400, 300)), (page.MimeType, Sample.PngSize(page.Data)));

            // Title (10,10 300x40) and Logo (320,10 60x60) span 370x60.
            var selection = _Proxy.GetScreenshot(_DocumentId, Sample.HOME, null, new[] { Sample.Widget(1), Sample.Widget(2) }, 2048);
            // The 2048 limit exceeds both sides of the 370x60 box, so the image keeps the box's
            // size.
            Assert.Equal((370, 60), Sample.PngSize(selection.Data));
            Assert.Contains("2 widget(s)", selection.Description);
        }

        [Fact]
        public void UserErrors_AreToolErrorsWithPlainMessages()
        {
            // Local helper: the call must throw McpToolException and its message must contain the
            // given text.
            void Fails(string message, Action call) => Assert.Contains(message, Assert.Throws<McpToolException>(call).Message);

            Fails("No page or component with id", () => _Proxy.GetPage(_DocumentId, Guid.NewGuid(), null, false));
            // A package id used as a diagram id inside that same package is not found.
            Fails("No diagram with id", () => _Proxy.GetDiagram(_DocumentId, Sample.HOME, Sample.HOME, null, false));
            Fails("No widget with id", () => _Proxy.GetInteractions(_DocumentId, Sample.HOME, Guid.NewGuid().ToString()));
            // Widget 1 (Title) is not a component instance, so the path cannot step into it.
            Fails("is not a component instance", () => _Proxy.GetInteractions(_DocumentId, Sample.HOME, $"{Sample.Widget(1)}/{Sample.Widget(9)}"));
            Fails("The widget 'Title' has no image.", () => _Proxy.GetWidgetImage(_DocumentId, Sample.HOME, Sample.Widget(1).ToString(), null));
            // State 1 exists but has no background image, unlike the page itself.
            Fails("The background of 'State 1' has no image.", () => _Proxy.GetWidgetImage(_DocumentId, Sample.HOME, null, Sample.STATE_1));
        }
    }
}
