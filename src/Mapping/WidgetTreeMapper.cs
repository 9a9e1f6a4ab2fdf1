/*
 * Turns a diagram's widget hierarchy into DiagramDto and WidgetNodeDto trees, bounded by the
 * limits in WidgetTreeMapperOptions. Map first indexes the diagram's non-empty annotations by
 * owner ID and then walks the root-layer objects depth-first through MapObjects and MapObject.
 * Those two methods share a node count and a truncation flag held in fields. Layers and containers
 * recurse until MaxDepth, while component references and panel states are recorded only as IDs and
 * addresses. MapSingle uses whatever annotation index an earlier Map left in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.McpServer.Dto;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;

namespace Quaratia.McpServer.Mapping
{
    /// <summary>
    /// 部件树映射器选项。
    /// </summary>
    public class WidgetTreeMapperOptions
    {
        /// <summary>向下展开深度，默认无限。</summary>
        public int MaxDepth { get; set; } = int.MaxValue;
        /// <summary>
        /// 最大映射节点总数（不含子图深入）。到达上限停止展开并置 Truncated。
        /// 默认 5000。
        /// </summary>
        public int MaxNodes { get; set; } = 5000;
        /// <summary>每个部件 Text 的最大长度。</summary>
        public int MaxTextLength { get; set; } = 10000;
        /// <summary>
        /// When set, each node carries a StyleSummaryDto built by MapStyle; false by default.
        /// </summary>
        public bool IncludeStyle { get; set; }
    }

    /// <summary>
    /// 部件树的工具 DTO 映射。
    /// </summary>
    public class WidgetTreeMapper
    {
        readonly WidgetTreeMapperOptions _Options;
        readonly Guid _RootPackageId;
        // 映射状态。
        Dictionary<Guid, Annotation> _OwnerIdToAnn;
        /// <summary>
        /// Kept next to the index so MapObject can ask it for the footnote of a matched annotation.
        /// </summary>
        AnnTreeMap _AnnTree;
        /// <summary>
        /// Incremented once per mapped node across all recursion levels, MapSingle included;
        /// MapObjects compares it to MaxNodes before each object.
        /// </summary>
        int _NodeCount;
        /// <summary>
        /// Set once the node limit stops a list; Map copies it onto the DiagramDto.
        /// </summary>
        bool _Truncated;

        /// <param name="rootPackageId">根图的包 ID，用于组装 DiagramAddress。</param>
        public WidgetTreeMapper(Guid rootPackageId, WidgetTreeMapperOptions options = null)
        {
            _RootPackageId = rootPackageId;
            // A null options argument means unlimited depth, 5000 nodes, 10000-character text and
            // no style.
            _Options = options ?? new WidgetTreeMapperOptions();
        }

        /// <summary>把一张 Diagram 映射为工具 DTO；diagramType 为图的类型名。</summary>
        public DiagramDto Map(Diagram diagram, string diagramType, Guid? diagramId = null)
        {
            _AnnTree = diagram.AnnTree;
            _OwnerIdToAnn = new Dictionary<Guid, Annotation>();
            if (_AnnTree != null)
            {
                // When several annotations share an owner, the last one enumerated wins;
                // annotations without an owner or with empty content are ignored.
                foreach (var ann in _AnnTree.AllAnnotations.Where(a => a.OwnerId != Guid.Empty && !a.IsEmpty))
                    _OwnerIdToAnn[ann.OwnerId] = ann;
            }

            var dto = new DiagramDto
            {
                PackageId = _RootPackageId.ToString(),
                DiagramId = diagramId?.ToString(),
                Name = diagram.Name,
                Type = diagramType,
                Bounds = MapRect(diagram.Bounds),
                BackImage = MapBackImage(diagram),
                Widgets = MapObjects(diagram.RootLayerObjects(), 0)
            };
            if (_Truncated)
                dto.Truncated = true;
            return dto;
        }

        /// <summary>映射单个部件，不展开其子部件。</summary>
        public WidgetNodeDto MapSingle(DiagramObject obj)
        {
            // Passing MaxDepth as the depth makes the depth < MaxDepth guards fail, so layers and
            // containers get no Children, while references and panel states are still recorded.
            return MapObject(obj, _Options.MaxDepth);
        }

        static ImageRefDto MapBackImage(Diagram diagram)
        {
            var chain = diagram.BackImageOrParentChain;
            // Returns null when there is no image chain or its image is empty.
            if (chain == null || chain.Image.IsEmpty())
                return null;
            var image = chain.Image;
            return new ImageRefDto { Hash = image.ImageHash, Extension = image.ExtensionEnsured };
        }

        List<WidgetNodeDto> MapObjects(IEnumerable<DiagramObject> objects, int depth)
        {
            var result = new List<WidgetNodeDto>();
            foreach (var obj in objects)
            {
                // The check runs before each object: with MaxNodes 5000, the 5001st object ends
                // its own sibling list and sets Truncated, and every enclosing list stops at its
                // next check because the count stays at the limit.
                if (_NodeCount >= _Options.MaxNodes) { _Truncated = true; break; }
                result.Add(MapObject(obj, depth));
            }
            // An empty list comes back as null, so leaf widgets carry no Children.
            return result.Count > 0 ? result : null;
        }

        WidgetNodeDto MapObject(DiagramObject obj, int depth)
        {
            // Counted before its children are mapped, so a parent uses up a slot ahead of its
            // descendants.
            _NodeCount++;
            var dto = new WidgetNodeDto
            {
                Id = obj.UniqueIdentifier.ToString(),
                Type = obj.GetType().Name,
                FriendlyType = obj.FriendlyTypeName,
                Name = obj.Name.Any() ? obj.Name : null,
                Bounds = MapRect(obj.Rect),
                Visible = obj.Visible
            };

            var text = obj.Text;
            if (!string.IsNullOrEmpty(text))
            {
                // With MaxTextLength 10000, a text of 12000 characters keeps its first 10000 and
                // sets TextTruncated.
                if (text.Length > _Options.MaxTextLength)
                {
                    text = text.Substring(0, _Options.MaxTextLength);
                    dto.TextTruncated = true;
                }
                dto.Text = text;
            }

            if (obj.IxMap != null)
            {
                // Set only when at least one event is enabled; a map holding only disabled events
                // leaves HasInteractions unset.
                if (obj.IxMap.GetEvents().Any(e => !e.Disabled))
                    dto.HasInteractions = true;
            }
            // The null check covers MapSingle calls made before any Map has built the index.
            if (_OwnerIdToAnn != null && _OwnerIdToAnn.TryGetValue(obj.UniqueIdentifier, out var ann))
            {
                dto.HasNote = true;
                dto.Footnote = _AnnTree.GetFootnote(ann);
            }
            if (obj is TextRectObject trect && trect.Image.Any())
            {
                dto.Image = new ImageRefDto { Hash = trect.Image.ImageHash, Extension = trect.Image.ExtensionEnsured };
            }
            if (_Options.IncludeStyle)
                dto.Style = MapStyle(obj);

            // 子树展开：部件引用 / 面板状态 / 子部件。
            switch (obj)
            {
                // The order of cases matters: a reference matches first and is never expanded, a
                // sub-diagram parent only lists its states, and layers and containers recurse only
                // while depth is below MaxDepth.
                case ReferenceDiagramObject refObj:
                    if (refObj.ReferredPackageId != Guid.Empty)
                        dto.ComponentId = refObj.ReferredPackageId.ToString();
                    break;
                case ISubDiagramParent subParent:
                    // Each state address pairs the root package ID with the sub-diagram's own
                    // PackageId, which serves as its DiagramId.
                    dto.States = subParent.SubDiagrams.Select(sub => new PanelStateDto
                    {
                        Name = sub.Name,
                        Diagram = new DiagramAddressDto
                        {
                            PackageId = _RootPackageId.ToString(),
                            DiagramId = sub.PackageId.ToString()
                        }
                    }).ToList();
                    break;
                case Layer layer when depth < _Options.MaxDepth:
                    dto.Children = MapObjects(layer.DiagramObjects, depth + 1);
                    break;
                case IDiagramObjectContainer container when depth < _Options.MaxDepth:
                    dto.Children = MapObjects(container.DiagramObjects, depth + 1);
                    break;
            }
            return dto;
        }

        static StyleSummaryDto MapStyle(DiagramObject obj)
        {
            // A widget without a style chain gets no style summary.
            var chain = obj.Chain;
            if (chain == null)
                return null;
            return new StyleSummaryDto
            {
                FontName = chain.FontName,
                FontSize = chain.FontSizeProp?.Value,
                FillColor = ColorToHex(chain.FillProp?.Value?.Color),
                FontColor = ColorToHex(chain.ForeGroundFillProp?.Value?.Color)
            };
        }

        static string ColorToHex(Quaratia.Platform.Drawing.AxColor? color)
        {
            if (color == null)
                return null;
            var c = color.Value;
            // Opaque colors print as #RRGGBB and any other alpha is appended: R=255, G=0, B=0
            // gives #FF0000 at A=255 and #FF000080 at A=128.
            return c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";
        }

        public static RectDto MapRect(Quaratia.Platform.Drawing.Rect rect)
        {
            return new RectDto { X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height };
        }
    }
}
