using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;
using Dynamo.Models;
using GenerativeDesign.Dynamo.ViewExtension.Properties;

namespace GenerativeDesign.Dynamo.ViewExtension.LinterRules
{
    /// <summary>
    /// Rule for nodes that need the host application downstream of a study input.
    /// Its results come from GenerativeDesignExtension; it passes every node and reports nothing on initialisation.
    /// </summary>
    internal class ImpossibleNodeRequiredRule : NodeLinterRule
    {
        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "E90E62DE-E1AB-4ADF-ADE4-8115BBB0FBA8";
        /// <summary>
        /// The severity level for when a rule is evaluated to true
        /// </summary>
        public override SeverityCodesEnum SeverityCode => SeverityCodesEnum.Error;
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_ImpossibleNodes_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_ImpossibleNodes_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => [];

        /// <summary>
        /// Always Passed, whatever the node or event, so this rule never fails through its own
        /// evaluation.
        /// </summary>
        protected override RuleEvaluationStatusEnum EvaluateFunction(NodeModel nodeModel, string changedEvent)
        {
            return RuleEvaluationStatusEnum.Passed;
        }

        /// <summary>
        /// Returns no results, so the rule starts with no failures recorded.
        /// </summary>
        protected override List<Tuple<RuleEvaluationStatusEnum, string>> InitFunction(WorkspaceModel workspaceModel)
        {
            return [];
        }
    }

    /// <summary>
    /// Rule for a graph changed since its last run while it runs manually.
    /// GenerativeDesignExtension reports it on run type and evaluation events; when a node is modified or run it is evaluated the same way.
    /// </summary>
    internal class GraphModifiedRule : WholeGraphRule
    {
        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "328EE961-0DEB-44EB-995B-618D9B4E75F0";
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_GraphModified_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_GraphModified_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => ["IsModified"];

        protected override Tuple<RuleEvaluationStatusEnum, HashSet<string>> EvaluateFunction(WorkspaceModel workspaceModel, string changedEvent)
        {
            // Fails only for a home workspace that runs manually and still has at least one node
            // marked IsModified. Any other workspace type, and any run type other than Manual,
            // passes.
            var status = workspaceModel is HomeWorkspaceModel home && home.RunSettings.RunType == RunType.Manual && home.Nodes.Any(node => node.IsModified)
                ? RuleEvaluationStatusEnum.Failed
                : RuleEvaluationStatusEnum.Passed;
            // No node ids are returned, so a failure is reported against the graph as a whole.
            return Tuple.Create(status, new HashSet<string>());
        }
    }
}
