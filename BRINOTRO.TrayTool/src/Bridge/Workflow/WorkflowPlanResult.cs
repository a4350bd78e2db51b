/*
 * Holds a planner's output: the definition to run, its ordinal-keyed parameters, the route taken
 * and a note. Confidence is read from Definition.Meta each time rather than stored separately.
 */
using System;
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Bridge.Workflow
{
    /// <summary>规划产出：物化的 Definition（Confidence=🟡）或直通已存在的 Definition（保留元数据）。</summary>
    public sealed class WorkflowPlanResult
    {
        public WorkflowDefinition Definition { get; init; } = new();

        public Dictionary<string, string> Params { get; init; } =
            new(StringComparer.Ordinal);

        public WorkflowConfidence Confidence => Definition.Meta.Confidence;

        /// <summary>实际走的规划链（test-plan / demo / direct）。</summary>
        public string Route { get; init; } = string.Empty;

        public string Note { get; init; } = string.Empty;
    }
}
