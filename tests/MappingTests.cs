/*
 * Checks the mappers directly on the in-memory sample model, with no host in between.
 * WidgetTreeMapper turns Home's diagram into a DTO tree under different options: style, depth,
 * node count and text length. InteractionMapper, AnnotationMapper and SitemapMapper are each fed
 * one piece of the model, namely a widget's interaction map, a package or diagram, or the whole
 * document. The tests then compare the output with known ids, names and footnote numbers.
 */
using Quaratia.DocumentModel;
using Quaratia.McpServer.Mapping;
using Xunit;

namespace Quaratia.McpServer.Tests
{
    public class MappingTests
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so each test maps its own freshly opened
        /// document.
        /// </summary>
        readonly DesignDocument _Document = Sample.Open().Document;

        /// <summary>
        /// Single() throws if no package, or more than one, has the id.
        /// </summary>
        PageFragment Package(Guid id) => _Document.Packages.Single(p => p.PackageId == id);

        /// <summary>
        /// Maps Home's diagram with the type label "page", as the page tool reports it.
        /// </summary>
        Dto.DiagramDto MapHome(WidgetTreeMapperOptions options)
            => new WidgetTreeMapper(Sample.HOME, options).Map(Package(Sample.HOME).Diagram, "page");

        [Fact]
        public void WidgetTree_MapsStyleNotesStatesAndInstances()
        {
            var page = MapHome(new WidgetTreeMapperOptions { IncludeStyle = true });
            // Keyed by name, so this relies on top-level widget names being unique; a duplicate
            // would throw.
            var widgets = page.Widgets.ToDictionary(w => w.Name);

            // Null rather than false when no limit was hit.
            Assert.Null(page.Truncated);
            Assert.Equal("bg1", page.BackImage.Hash);
            var title = widgets["Title"];
            Assert.Equal(("Arial", 24.0, "#FF0000", "#00000080"),
                (title.Style.FontName, title.Style.FontSize, title.Style.FillColor, title.Style.FontColor));
            // Title is the first noted widget, so its footnote is "1".
            Assert.Equal((true, "1", true), (title.HasNote, title.Footnote, title.HasInteractions));
            // The Logo's note is empty: no note flag.
            Assert.Null(widgets["Logo"].HasNote);
            Assert.Equal("img1", widgets["Logo"].Image.Hash);
            Assert.Equal("Submit", Assert.Single(widgets["Form"].Children).Name);
            // Panel states come back in document order, identified by their diagram ids.
            Assert.Equal(new[] { Sample.STATE_1.ToString(), Sample.STATE_2.ToString() },
                widgets["Panel"].States.Select(s => s.Diagram.DiagramId));
            // A state reports the package that contains it, Home, as its PackageId.
            Assert.All(widgets["Panel"].States, s => Assert.Equal(Sample.HOME.ToString(), s.Diagram.PackageId));
            Assert.Equal(Sample.HEADER.ToString(), widgets["Header instance"].ComponentId);
            // The Header instance is the second widget with a non-empty note, so it gets footnote
            // "2".
            Assert.Equal("2", widgets["Header instance"].Footnote);
        }

        [Fact]
        public void WidgetTree_MaxDepthZeroLeavesGroupsClosed()
        {
            // Depth 0 keeps only top-level widgets, and leaving out IncludeStyle also leaves out
            // the style.
            var page = MapHome(new WidgetTreeMapperOptions { MaxDepth = 0 });
            Assert.Null(page.Widgets.Single(w => w.Name == "Form").Children);
            // Widgets[0] is Title, which does have a style, so a null here shows that style is
            // opt-in.
            Assert.Null(page.Widgets[0].Style);
        }

        [Fact]
        public void WidgetTree_NodeLimitSetsTruncated()
        {
            // With a limit of 2, mapping stops after two widgets and marks the diagram as
            // truncated.
            var page = MapHome(new WidgetTreeMapperOptions { MaxNodes = 2 });
            Assert.True(page.Truncated);
            Assert.Equal(2, page.Widgets.Count);
        }

        [Fact]
        public void WidgetTree_LongTextIsCut()
        {
            // Title's text is "Welcome"; a limit of 3 keeps "Wel" and sets the flag.
            var title = MapHome(new WidgetTreeMapperOptions { MaxTextLength = 3 }).Widgets[0];
            Assert.Equal(("Wel", true), (title.Text, title.TextTruncated));
        }

        [Fact]
        public void Interactions_SkipDisabledActionsAndFlagDisabledEventsAndCases()
        {
            // The first root layer object is Title, which carries the interactions.
            var title = Package(Sample.HOME).Diagram.RootLayerObjects().First();
            var events = InteractionMapper.Map(title.IxMap);

            var click = events[0];
            // An enabled event reports Disabled as null rather than false.
            Assert.Null(click.Disabled);
            var clickCase = Assert.Single(click.Cases);
            Assert.Equal("value of Title equals \"Welcome\"", clickCase.Condition);
            // Only the enabled actions remain; disabled ones are dropped, not flagged.
            Assert.Equal(new[] { "OpenLink", "SetText" }, clickCase.Actions.Select(a => a.Type));
            Assert.Equal("Set text on Title to \"[[Now]]\"", clickCase.Actions[1].Description);
            // Disabled events and cases are kept but flagged, unlike actions.
            Assert.Equal((true, true), (events[1].Disabled, events[1].Cases[0].Disabled));
            Assert.Null(events[1].Cases[0].Condition);
            // A missing interaction map yields an empty list, not null.
            Assert.Empty(InteractionMapper.Map(null));
        }

        [Fact]
        public void Annotations_MapFieldsPageNotesAndWidgetNotesInsideStates()
        {
            // Annotation fields are split into widget fields and page fields.
            var fields = AnnotationMapper.MapFields(_Document);
            Assert.Equal(new[] { "Description", "Status" }, fields.Widget.Select(f => f.Name));
            Assert.Equal("Purpose", Assert.Single(fields.Page).Name);

            Assert.Equal("Landing page", Assert.Single(AnnotationMapper.MapPageNotes(Package(Sample.HOME))).Values["Purpose"]);
            // About has no page notes, so its list is empty rather than null.
            Assert.Empty(AnnotationMapper.MapPageNotes(Package(Sample.ABOUT)));

            var notes = AnnotationMapper.MapWidgetNotes(Package(Sample.HOME).Diagram);
            // The Logo's empty note is skipped; the Greeting's note is in a panel state, numbered there.
            Assert.Equal(new[] { (Sample.Widget(1).ToString(), "1"), (Sample.Widget(8).ToString(), "2"), (Sample.Widget(6).ToString(), "1") },
                notes.Select(n => (n.WidgetId, n.Footnote)));
            // An empty field is left out of the values.
            Assert.Equal("Description", Assert.Single(notes[0].Values).Key);
        }

        [Fact]
        public void Sitemap_MapsFoldersAndLeavesOfBothTrees()
        {
            // The sitemap root holds a single folder, with Home under it and About nested under
            // Home.
            var folder = Assert.Single(SitemapMapper.MapSitemap(_Document));
            Assert.Equal(("Main pages", "folder"), (folder.Name, folder.Type));
            var home = Assert.Single(folder.Children);
            Assert.Equal((Sample.HOME.ToString(), "page"), (home.Id, home.Type));
            Assert.Equal(Sample.ABOUT.ToString(), Assert.Single(home.Children).Id);
            // A leaf page has null children, not an empty list.
            Assert.Null(home.Children[0].Children);

            // Components come from a separate tree, mapped with the same folder and leaf shape.
            var components = Assert.Single(SitemapMapper.MapComponents(_Document));
            Assert.Equal("folder", components.Type);
            var header = Assert.Single(components.Children);
            Assert.Equal((Sample.HEADER.ToString(), "component", "Header"), (header.Id, header.Type, header.Name));
        }
    }
}
