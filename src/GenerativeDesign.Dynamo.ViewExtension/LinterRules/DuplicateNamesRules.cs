using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;
using GenerativeDesign.Dynamo.ViewExtension.Properties;

namespace GenerativeDesign.Dynamo.ViewExtension.LinterRules
{
    /// <summary>
    /// Evaluates the nodes of one kind (inputs or outputs) whose name another node of that kind shares.
    /// </summary>
    internal abstract class DuplicateNamesRule : WholeGraphRule
    {
        /// <summary>
        /// True for the nodes whose names must differ
        /// </summary>
        protected abstract bool IsNamedNode(NodeModel nodeModel);

        /// <summary>
        /// Evaluates the graph
        /// </summary>
        /// <param name="workspaceModel">The graph in the View</param>
        /// <param name="changedEvent">The changedEvent that prompted the evaluation</param>
        /// <returns>Failed with the ids of the nodes sharing a name, or Passed</returns>
        protected override Tuple<RuleEvaluationStatusEnum, HashSet<string>> EvaluateFunction(WorkspaceModel workspaceModel, string changedEvent)
        {
            // Grouping is by exact Name, so "Width" and "width" do not clash, and nodes with a
            // null Name group together. Every member of a group of two or more is reported, not
            // only the later ones. For example, inputs named A, A and B give the ids of both A
            // nodes.
            var nodeIds = workspaceModel.Nodes.Where(IsNamedNode)
                .GroupBy(node => node.Name)
                .Where(group => group.Count() > 1)
                .SelectMany(group => group.Select(node => node.GUID.ToString()))
                .ToHashSet();

            // Failed exactly when at least one id was collected, so a graph with no nodes of this
            // kind passes.
            var status = nodeIds.Count > 0 ? RuleEvaluationStatusEnum.Failed : RuleEvaluationStatusEnum.Passed;
            return Tuple.Create(status, nodeIds);
        }
    }

    /// <summary>
    /// Evaluates the nodes set as input that share a name.
    /// </summary>
    internal class DuplicateInputNamesRule : DuplicateNamesRule
    {
        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "F488DFF4-983F-46D0-A441-38E26997F106";
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_DuplicateInputsError_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_DuplicateInputsError_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => ["Name", "IsSetAsInput"];

        /// <summary>
        /// Only inputs are compared with each other, so an output with the same name as an input is
        /// not a duplicate.
        /// </summary>
        protected override bool IsNamedNode(NodeModel nodeModel) => nodeModel.IsSetAsInput;
    }

    /// <summary>
    /// Evaluates the nodes set as output that share a name.
    /// </summary>
    internal class DuplicateOutputNamesRule : DuplicateNamesRule
    {
        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "DECFB4E1-BC12-449C-97D9-060E52C9BE97";
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_DuplicateOutputsError_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_DuplicateOutputsError_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => ["Name", "IsSetAsOutput"];

        protected override bool IsNamedNode(NodeModel nodeModel) => nodeModel.IsSetAsOutput;
    }
}
