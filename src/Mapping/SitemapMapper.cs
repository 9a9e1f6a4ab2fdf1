/*
 * Converts a document's sitemap and component library into nested TreeNodeDto lists by walking
 * each tree's nodes recursively.
 */
using System;
using System.Collections.Generic;
using Quaratia.DocumentModel;
using Quaratia.McpServer.Dto;

namespace Quaratia.McpServer.Mapping
{
    /// <summary>
    /// 站点地图 / 部件树的工具 DTO 映射。
    /// </summary>
    public static class SitemapMapper
    {
        /// <summary>
        /// 站点地图树：含页面文件夹形成的树结构。
        /// </summary>
        public static List<TreeNodeDto> MapSitemap(DesignDocument document)
        {
            return MapChildren(document.Sitemap, document.Sitemap.Tree, "page");
        }

        /// <summary>
        /// 部件库树：含部件文件夹。
        /// </summary>
        public static List<TreeNodeDto> MapComponents(DesignDocument document)
        {
            return MapChildren(document.MasterMap, document.MasterMap.Tree, "component");
        }

        /// <summary>
        /// Visits parent's children in order, and the object behind each node decides its type: a
        /// folder yields its FolderId and "folder", while a bare Guid or a Master yields that ID
        /// and leafType.
        /// </summary>
        static List<TreeNodeDto> MapChildren(TreeMap map, Node parent, string leafType)
        {
            var result = new List<TreeNodeDto>();
            foreach (var node in parent.Children)
            {
                var value = map.GetObjectFromNode(node);
                var dto = new TreeNodeDto { Name = map.GetNodeName(node) };
                if (value is MasterTreeFolder folder)
                {
                    dto.Id = folder.FolderId.ToString();
                    dto.Type = "folder";
                }
                else if (value is Guid packageId)
                {
                    dto.Id = packageId.ToString();
                    dto.Type = leafType;
                }
                else if (value is Master master)
                {
                    dto.Id = master.PackageId.ToString();
                    dto.Type = leafType;
                }
                else
                {
                    // A node whose object matches none of these cases is skipped together with its
                    // whole subtree.
                    continue;
                }
                // The recursion descends into leaves as well as folders, so page or component
                // nodes that have child nodes keep them.
                var children = MapChildren(map, node, leafType);
                // Children is left unassigned for nodes with no mapped children.
                if (children.Count > 0)
                    dto.Children = children;
                result.Add(dto);
            }
            return result;
        }
    }
}
