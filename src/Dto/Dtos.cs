/*
 * Plain data shapes that IDocumentDirectory returns for documents, sitemaps, components, diagrams,
 * interactions, annotations, selections and images. Most of the result classes carry DocumentId
 * and FileName, so a caller can tell which document answered; the diagram, selection and
 * interaction results also carry the PackageId they were read from. Trees are built by nesting.
 * TreeNodeDto and WidgetNodeDto each hold a list of their own type as Children, and
 * InteractionsDto nests events, then cases, then actions. The classes hold no logic and set no
 * defaults, so every list, nested object and string is null until the producer assigns it.
 */
using System;
using System.Collections.Generic;

namespace Quaratia.McpServer.Dto
{
    /// <summary>
    /// Read-only projections of the document's pages, widgets and notes.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class AnnotationsDto
    {
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Kept as a string, although GetAnnotations takes the page as a nullable Guid.
        /// </summary>
        public string PageId { get; set; }
        /// <summary>
        /// Splits the field definitions into widget-level and page-level lists of id and name
        /// pairs, matching the split between WidgetNotes and PageNotes below.
        /// </summary>
        public AnnotationFieldsDto Fields { get; set; }
        public List<AnnotationDto> PageNotes { get; set; }
        public List<AnnotationDto> WidgetNotes { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class AnnotationFieldsDto
    {
        public List<AnnotationFieldDto> Widget { get; set; }
        public List<AnnotationFieldDto> Page { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class AnnotationFieldDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class AnnotationDto
    {
        public string Id { get; set; }
        /// <summary>
        /// Names the widget the note belongs to. It is a plain string, so nothing here checks that
        /// the widget exists.
        /// </summary>
        public string WidgetId { get; set; }
        public string Footnote { get; set; }
        /// <summary>
        /// Holds one string value per string key. Because this is a Dictionary, a key can appear
        /// only once, so a producer that assigns a repeated key keeps only the last value.
        /// </summary>
        public Dictionary<string, string> Values { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class DocumentInfoDto
    {
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public bool IsActive { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class TreeNodeDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Free-form string with no enumeration behind it, so consumers must compare it as text.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Recursive list of nodes. A leaf may carry either null or an empty list, and this class
        /// does not say which.
        /// </summary>
        public List<TreeNodeDto> Children { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class SitemapDto
    {
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public List<TreeNodeDto> Pages { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class ComponentsDto
    {
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public List<TreeNodeDto> Components { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class InteractionsDto
    {
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public string PackageId { get; set; }
        public string WidgetId { get; set; }
        public List<InteractionEventDto> Events { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class InteractionEventDto
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// The nullable bool lets the producer leave the flag out as null instead of reporting
        /// false.
        /// </summary>
        public bool? Disabled { get; set; }
        /// <summary>
        /// Each event holds cases, and each case holds actions, which gives three levels of nesting
        /// under InteractionsDto.Events.
        /// </summary>
        public List<InteractionCaseDto> Cases { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class InteractionCaseDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Condition { get; set; }
        public bool? Disabled { get; set; }
        public List<InteractionActionDto> Actions { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class InteractionActionDto
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class SelectionDto
    {
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public string PackageId { get; set; }
        public List<WidgetNodeDto> Widgets { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class ImagePayload
    {
        /// <summary>
        /// Raw image bytes. MimeType tells how to decode them, and GetWidgetImage and GetScreenshot
        /// both return this shape.
        /// </summary>
        public byte[] Data { get; set; }
        public string MimeType { get; set; }
        public string Description { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class RectDto
    {
        /// <summary>
        /// Four doubles with no units or origin fixed by this class; Width and Height give the size
        /// measured from X and Y.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// Address for a diagram (page or component instance) within the document.
    /// <para>
    /// diagramId is required for components, which may contain multiple diagrams.
    /// </para>
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class DiagramAddressDto
    {
        public string PackageId { get; set; }
        /// <summary>
        /// GetDiagram and GetWidgetImage take this same pair as separate arguments, with the
        /// diagram id passed as a nullable Guid.
        /// </summary>
        public string DiagramId { get; set; }
    }

    /// <summary>
    /// A state of a panel, addressed by its diagram.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class PanelStateDto
    {
        public string Name { get; set; }
        /// <summary>
        /// Gives each state a full address, so its PackageId and DiagramId can be passed straight
        /// to GetDiagram.
        /// </summary>
        public DiagramAddressDto Diagram { get; set; }
    }

    /// <summary>
    /// Reference to an image by its hash and file extension.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class ImageRefDto
    {
        /// <summary>
        /// The image is identified by Hash plus Extension rather than by its bytes, so several
        /// widgets can point to one image without copying it.
        /// </summary>
        public string Hash { get; set; }
        public string Extension { get; set; }
    }

    /// <summary>
    /// Summary of common style properties with concrete values.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class StyleSummaryDto
    {
        public string FontName { get; set; }
        /// <summary>
        /// Nullable so that a missing size stays distinguishable from a size of zero.
        /// </summary>
        public double? FontSize { get; set; }
        public string FillColor { get; set; }
        public string FontColor { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class WidgetNodeDto
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string FriendlyType { get; set; }
        public string Name { get; set; }
        public RectDto Bounds { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Belongs with Text. It is nullable, so it can be left out entirely when no truncation was
        /// applied.
        /// </summary>
        public bool? TextTruncated { get; set; }
        public bool Visible { get; set; }
        public bool? HasInteractions { get; set; }
        public bool? HasNote { get; set; }
        public string Footnote { get; set; }
        public string ComponentId { get; set; }
        /// <summary>
        /// Each panel state points to its own diagram through PanelStateDto.Diagram instead of
        /// embedding that diagram's widgets.
        /// </summary>
        public List<PanelStateDto> States { get; set; }
        public ImageRefDto Image { get; set; }
        public StyleSummaryDto Style { get; set; }
        /// <summary>
        /// Recursive list of child widgets. GetPage and GetDiagram take a maxDepth argument
        /// alongside the data that fills these trees.
        /// </summary>
        public List<WidgetNodeDto> Children { get; set;}
    }

    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
    public class DiagramDto
    {
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public string PackageId { get; set; }
        public string DiagramId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public RectDto Bounds { get; set; }
        public ImageRefDto BackImage { get; set; }
        /// <summary>
        /// Nullable flag paired with the Widgets list of the diagram.
        /// </summary>
        public bool? Truncated { get; set; }
        public List<WidgetNodeDto> Widgets { get; set; }
    }
}
