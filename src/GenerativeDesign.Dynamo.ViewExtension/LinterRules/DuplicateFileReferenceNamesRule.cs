using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreNodeModels.Input;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Interfaces;
using GenerativeDesign.Dynamo.ViewExtension.Properties;

namespace GenerativeDesign.Dynamo.ViewExtension.LinterRules
{
    /// <summary>
    /// Evaluates the file path nodes whose files share a file name but not a full path:
    /// they would overwrite each other among the graph's dependent files.
    /// </summary>
    internal class DuplicateFileReferenceNamesRule : WholeGraphRule
    {
        /// <summary>
        /// True while the dependent files are saved with the graph ("Save dependent files")
        /// </summary>
        internal static bool isEnabled;

        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "4B8EFEF7-7993-4BA8-ACFF-9E953E13456C";
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_DuplicatedFileReferenceNames_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_DuplicatedFileReferenceNames_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => ["Value"];

        /// <summary>
        /// Evaluates the graph
        /// </summary>
        /// <param name="workspaceModel">The graph in the View</param>
        /// <param name="changedEvent">The changedEvent that prompted the evaluation</param>
        /// <returns>Failed with the ids of the conflicting file path nodes, or Passed</returns>
        protected override Tuple<RuleEvaluationStatusEnum, HashSet<string>> EvaluateFunction(WorkspaceModel workspaceModel, string changedEvent)
        {
            // An empty set while disabled means the rule always passes when dependent files are
            // not exported.
            var nodeIds = new HashSet<string>();
            if (isEnabled)
            {
                // Nodes are grouped by file name ignoring case. A group fails only when it
                // resolves to more than one full path, so "C:\a\data.csv" and "D:\b\DATA.csv" are
                // both reported, while two nodes with the same file are not. Relative paths
                // resolve against the process's current directory. Every node in a failing group
                // is reported, including nodes that share a path.
                nodeIds = workspaceModel.Nodes.OfType<Filename>()
                    .Where(node => !string.IsNullOrEmpty(node.Value))
                    .GroupBy(node => Path.GetFileName(node.Value), StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Select(node => Path.GetFullPath(node.Value)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                    .SelectMany(group => group.Select(node => node.GUID.ToString()))
                    .ToHashSet();
            }

            // Failed whenever at least one conflicting node id was collected.
            var status = nodeIds.Count > 0 ? RuleEvaluationStatusEnum.Failed : RuleEvaluationStatusEnum.Passed;
            return Tuple.Create(status, nodeIds);
        }
    }
}
