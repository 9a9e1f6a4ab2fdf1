// Stand-in for the editor's document model: pages, components, diagrams and widgets as plain
// data read from a JSON document file. The editor itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;

namespace Quaratia.DocumentModel
{
    public class DesignDocument : PersistableDocument, IJsonOnDeserialized
    {
        public TreeMap Sitemap { get; set; }
        public TreeMap MasterMap { get; set; }
        /// <summary>Every page and component, by PackageId.</summary>
        public List<PageFragment> Packages { get; set; } = new List<PageFragment>();

        /// <summary>
        /// Links each note to the field set that applies to it: page notes to the page fields,
        /// widget notes (panel states included) to the widget fields.
        /// </summary>
        public void OnDeserialized()
        {
            foreach (var package in Packages)
                LinkNotes(package);
        }

        void LinkNotes(PageFragment fragment)
        {
            if (fragment.Annotation != null)
                fragment.Annotation.EffectivePropertyKey = PageFragmentAnnotationFieldSet?.PropertyKey;
            if (fragment.Diagram == null)
                return;
            foreach (var annotation in fragment.Diagram.AnnTree?.AllAnnotations ?? new List<Annotation>())
                annotation.EffectivePropertyKey = DiagramObjectAnnotationFieldSet?.PropertyKey;
            foreach (var state in fragment.Diagram.DiagramObjects.OfType<ISubDiagramParent>().SelectMany(p => p.SubDiagrams))
                LinkNotes(state);
        }
    }

    /// <summary>
    /// The sitemap or the component tree: a tree of named nodes.
    /// </summary>
    public class TreeMap
    {
        public Node Tree { get; set; } = new Node();

        /// <summary>A folder's MasterTreeFolder, a component's Master, or a page's Guid.</summary>
        public object GetObjectFromNode(Node node)
        {
            return (object)node.Folder ?? (object)node.Master ?? node.PageId;
        }

        public string GetNodeName(Node node)
        {
            return node.Name;
        }
    }

    public class Node
    {
        public string Name { get; set; }
        public MasterTreeFolder Folder { get; set; }
        public Master Master { get; set; }
        public Guid? PageId { get; set; }
        public List<Node> Children { get; set; } = new List<Node>();
    }

    public class MasterTreeFolder
    {
        public Guid FolderId { get; set; }
    }

    public class Master
    {
        public Guid PackageId { get; set; }
    }

    /// <summary>
    /// A page, a component's contents, or a panel state.
    /// </summary>
    public class PageFragment
    {
        public string Name { get; set; }
        public Guid PackageId { get; set; }
        public Annotation Annotation { get; set; }
        /// <summary>The page's or component's own interactions.</summary>
        public IxTreeMap IxMap { get; set; }
        public Diagram Diagram { get; set; }
    }

    public class Diagram
    {
        public string Name { get; set; }
        public Rect Bounds { get; set; }
        public AnnTreeMap AnnTree { get; set; }
        public BackImageChain BackImageOrParentChain { get; set; }
        /// <summary>The widgets on the root layer.</summary>
        public List<DiagramObject> Widgets { get; set; } = new List<DiagramObject>();

        public IEnumerable<DiagramObject> RootLayerObjects()
        {
            return Widgets;
        }

        /// <summary>Every widget of this diagram, those inside groups included (not panel states).</summary>
        [JsonIgnore]
        public IEnumerable<DiagramObject> DiagramObjects => Flatten(Widgets);

        static IEnumerable<DiagramObject> Flatten(IEnumerable<DiagramObject> objects)
        {
            return objects.SelectMany(o => o is IDiagramObjectContainer container
                ? Flatten(container.DiagramObjects).Prepend(o) : new[] { o });
        }
    }

    public class BackImageChain
    {
        public ImageRef Image { get; set; }
    }

    /// <summary>
    /// A reference to an image stored in the document by its hash.
    /// </summary>
    public class ImageRef
    {
        public string ImageHash { get; set; }
        public string Extension { get; set; }

        /// <summary>The extension, "png" when the document has none.</summary>
        [JsonIgnore]
        public string ExtensionEnsured => string.IsNullOrEmpty(Extension) ? "png" : Extension.TrimStart('.');
    }

    public static class ImageRefExtensions
    {
        public static bool IsEmpty(this ImageRef image)
        {
            return image == null || string.IsNullOrEmpty(image.ImageHash);
        }

        public static bool Any(this ImageRef image)
        {
            return !image.IsEmpty();
        }
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
    [JsonDerivedType(typeof(TextRectObject), "shape")]
    [JsonDerivedType(typeof(ReferenceDiagramObject), "instance")]
    [JsonDerivedType(typeof(DynamicPanelObject), "panel")]
    [JsonDerivedType(typeof(Layer), "group")]
    public class DiagramObject
    {
        public Guid UniqueIdentifier { get; set; }
        public string Name { get; set; } = "";
        public string FriendlyTypeName { get; set; }
        public Rect Rect { get; set; }
        public bool Visible { get; set; } = true;
        public string Text { get; set; }
        public IxTreeMap IxMap { get; set; }
        public StyleChain Chain { get; set; }
    }

    /// <summary>A widget whose contents are other diagrams (panel states, repeater items).</summary>
    public interface ISubDiagramParent
    {
        List<PageFragment> SubDiagrams { get; }
    }

    public interface IDiagramObjectContainer
    {
        List<DiagramObject> DiagramObjects { get; }
    }

    /// <summary>A group of widgets.</summary>
    public class Layer : DiagramObject, IDiagramObjectContainer
    {
        public List<DiagramObject> DiagramObjects { get; set; } = new List<DiagramObject>();
    }

    public class StyleChain
    {
        public string FontName { get; set; }
        public StyleProperty<double> FontSizeProp { get; set; }
        public StyleProperty<Fill> FillProp { get; set; }
        public StyleProperty<Fill> ForeGroundFillProp { get; set; }
    }

    public class StyleProperty<T>
    {
        public T Value { get; set; }
    }

    public class Fill
    {
        public AxColor Color { get; set; }
    }
}

namespace Quaratia.DocumentModel.Objects
{
    /// <summary>A shape or image widget.</summary>
    public class TextRectObject : DiagramObject
    {
        public ImageRef Image { get; set; }
    }

    /// <summary>A component instance.</summary>
    public class ReferenceDiagramObject : DiagramObject
    {
        public Guid ReferredPackageId { get; set; }
    }

    /// <summary>A dynamic panel; its states are its sub-diagrams.</summary>
    public class DynamicPanelObject : DiagramObject, ISubDiagramParent
    {
        public List<PageFragment> SubDiagrams { get; set; } = new List<PageFragment>();
    }
}

namespace Quaratia.Platform.Drawing
{
    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct AxColor
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}

namespace Quaratia.DocumentModel.Interaction
{
    /// <summary>
    /// A widget's or page's interactions: events, each with cases, each with actions.
    /// </summary>
    public class IxTreeMap
    {
        public List<IxEvent> Events { get; set; } = new List<IxEvent>();

        public IEnumerable<IxEvent> GetEvents()
        {
            return Events;
        }

        public IEnumerable<IxCase> GetCases(IxEvent ev)
        {
            return ev.Cases;
        }

        public IEnumerable<IxAction> GetActions(IxCase c)
        {
            return c.Actions;
        }
    }

    public class IxEvent
    {
        public Guid UniqueIdentifier { get; set; }
        public string EventType { get; set; }
        public string EventTypeDescription { get; set; }
        public bool Disabled { get; set; }
        public List<IxCase> Cases { get; set; } = new List<IxCase>();
    }

    public class IxCase
    {
        public Guid UniqueIdentifier { get; set; }
        public string Description { get; set; }
        /// <summary>The case's condition as the editor shows it; null when the case has none.</summary>
        public string Condition { get; set; }
        public bool Disabled { get; set; }
        public List<IxAction> Actions { get; set; } = new List<IxAction>();

        public string GetConditionString(bool html, bool readable)
        {
            return Condition;
        }
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
    [JsonDerivedType(typeof(IxExprAction), "expr")]
    public class IxAction
    {
        public Guid UniqueIdentifier { get; set; }
        /// <summary>Such as "Quaratia:OpenLink".</summary>
        public string TypeName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool Disabled { get; set; }
    }

    /// <summary>An action whose values are expressions; FullDescription spells them out.</summary>
    public class IxExprAction : IxAction
    {
        public string FullDescription { get; set; }
    }
}
