using System;
using System.Collections.Generic;
using Quaratia.McpServer.Dto;

namespace Quaratia.McpServer
{
    public static class DocumentIds
    {
        /// <summary>
        /// Alias for the active document.
        /// </summary>
        public const string ACTIVE = "active";
    }

    public interface IDocumentDirectory
    {
        IReadOnlyList<DocumentInfoDto> ListDocuments();

        SitemapDto GetSitemap(string documentId);

        ComponentsDto ListComponents(string documentId);

        /// <summary>
        /// A null pageId is accepted by the signature; the result's PageId is a string so it can be
        /// left empty.
        /// </summary>
        AnnotationsDto GetAnnotations(string documentId, Guid? pageId);

        DiagramDto GetPage(string documentId, Guid pageId, int? maxDepth, bool includeStyle);

        /// <param name="diagramId">null means the package's main diagram; required for components, which may contain multiple diagrams.</param>
        DiagramDto GetDiagram(string documentId, Guid packageId, Guid? diagramId, int? maxDepth, bool includeStyle);

        /// <summary>
        /// Widgets are addressed by a path string rather than a single Guid.
        /// </summary>
        InteractionsDto GetInteractions(string documentId, Guid packageId, string widgetPath);

        /// <param name="diagramId">null means the package's main diagram; required for components, which may contain multiple diagrams.</param>
        ImagePayload GetWidgetImage(string documentId, Guid packageId, string widgetPath, Guid? diagramId);
        /// <summary>
        /// Without widgetIds the whole diagram is captured; maxDimension bounds the longest side of
        /// the image in pixels.
        /// </summary>
        ImagePayload GetScreenshot(string documentId, Guid packageId, Guid? diagramId, IReadOnlyList<Guid> widgetIds, int maxDimension);

        SelectionDto GetSelection(string documentId);
    }
}
