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
    /// Evaluates whether the graph has at least one node of a kind (input or output).
    /// </summary>
    internal abstract class GraphNeedsNodesRule : WholeGraphRule
    {
        /// <summary>
        /// True for the nodes the graph needs
        /// </summary>
        protected abstract bool IsNeededNode(NodeModel nodeModel);

        /// <summary>
        /// Evaluates the graph
        /// </summary>
        /// <param name="workspaceModel">The graph in the View</param>
        /// <param name="changedEvent">The changedEvent that prompted the evaluation</param>
        /// <returns>Failed while no node is of the needed kind, else Passed</returns>
        protected override Tuple<RuleEvaluationStatusEnum, HashSet<string>> EvaluateFunction(WorkspaceModel workspaceModel, string changedEvent)
        {
            // An empty graph fails because no node is of the needed kind. Any stops at the first
            // matching node.
            var status = workspaceModel.Nodes.Any(IsNeededNode) ? RuleEvaluationStatusEnum.Passed : RuleEvaluationStatusEnum.Failed;
            // No ids are returned, since the failure concerns a node that is absent rather than
            // one that can be pointed to.
            return Tuple.Create(status, new HashSet<string>());
        }
    }

    /// <summary>
    /// Evaluates whether any node is set as input.
    /// </summary>
    internal class GraphNeedsInputNodesRule : GraphNeedsNodesRule
    {
        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "14161433-1F41-42A1-A7D9-2875FFEA4580";
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_MissingInputsError_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_MissingInputsError_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => ["IsSetAsInput"];

        /// <summary>
        /// Names play no part in this rule, so only the IsSetAsInput change is listed as a trigger.
        /// </summary>
        protected override bool IsNeededNode(NodeModel nodeModel) => nodeModel.IsSetAsInput;
    }

    /// <summary>
    /// Evaluates whether any node is set as output.
    /// </summary>
    internal class GraphNeedsOutputNodesRule : GraphNeedsNodesRule
    {
        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "FBDB3CB6-37D4-409C-B5BC-0CBBD8A0CCBB";
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_MissingOutputsError_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_MissingOutputsError_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => ["IsSetAsOutput"];

        /// <summary>
        /// Only outputs count; a graph whose nodes are all inputs still fails.
        /// </summary>
        protected override bool IsNeededNode(NodeModel nodeModel) => nodeModel.IsSetAsOutput;
    }
}
