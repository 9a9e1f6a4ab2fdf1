/*
 * Flattens an interaction map into a three-level list of events, their cases and each case's
 * actions, keeping the order in which the map returns them.
 */
using System.Collections.Generic;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.McpServer.Dto;

namespace Quaratia.McpServer.Mapping
{
    /// <summary>
    /// 页面交互的工具 DTO 映射。
    /// </summary>
    public static class InteractionMapper
    {
        // 交互动作类型名带 "Quaratia:" 前缀，
        // 这里剥掉前缀，输出干净的动作类型名。
        const string TYPE_PREFIX = "Quaratia:";

        /// <summary>
        /// 把 IxMap 转为工具 DTO 列表；停用（Disabled）的动作自动跳过，
        /// 停用的事件、用例保留并标记 Disabled。
        /// </summary>
        public static List<InteractionEventDto> Map(IxTreeMap ixMap)
        {
            var result = new List<InteractionEventDto>();
            // A missing map yields an empty list rather than null.
            if (ixMap == null)
                return result;
            foreach (var ev in ixMap.GetEvents())
            {
                var evDto = new InteractionEventDto
                {
                    Id = ev.UniqueIdentifier.ToString(),
                    Type = ev.EventType.ToString(),
                    Label = ev.EventTypeDescription,
                    Cases = new List<InteractionCaseDto>()
                };
                // Disabled is assigned only when true, so enabled events keep the DTO's default
                // value.
                if (ev.Disabled)
                    evDto.Disabled = true;
                foreach (var c in ixMap.GetCases(ev))
                {
                    var caseDto = new InteractionCaseDto
                    {
                        Id = c.UniqueIdentifier.ToString(),
                        Name = c.Description,
                        Condition = c.Condition == null ? null : c.GetConditionString(false, true),
                        Actions = new List<InteractionActionDto>()
                    };
                    if (c.Disabled)
                        caseDto.Disabled = true;
                    foreach (var action in ixMap.GetActions(c))
                    {
                        // Disabled actions are dropped outright, so a case whose actions are all
                        // disabled ends up with an empty Actions list.
                        if (action.Disabled)
                            continue;
                        // Expression actions report FullDescription, and all other actions report
                        // their plain Description.
                        caseDto.Actions.Add(new InteractionActionDto
                        {
                            Id = action.UniqueIdentifier.ToString(),
                            Type = StripTypePrefix(action.TypeName),
                            DisplayName = action.DisplayName,
                            Description = action is IxExprAction exprAction
                                ? exprAction.FullDescription : action.Description
                        });
                    }
                    evDto.Cases.Add(caseDto);
                }
                result.Add(evDto);
            }
            return result;
        }

        static string StripTypePrefix(string typeName)
        {
            // The match is ordinal and case-sensitive: "Quaratia:Foo" becomes "Foo", while null or
            // unprefixed names pass through unchanged.
            if (typeName != null && typeName.StartsWith(TYPE_PREFIX, System.StringComparison.Ordinal))
                return typeName.Substring(TYPE_PREFIX.Length);
            return typeName;
        }
    }
}
