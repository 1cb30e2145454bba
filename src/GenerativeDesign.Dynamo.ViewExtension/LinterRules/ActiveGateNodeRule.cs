using System;
using System.Collections.Generic;
using CoreNodeModels.Logic;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;
using GenerativeDesign.Dynamo.ViewExtension.Properties;

namespace GenerativeDesign.Dynamo.ViewExtension.LinterRules
{
    /// <summary>
    /// Evaluates Gate nodes in the View that have their value set as True.
    /// </summary>
    internal class ActiveGateNodeRule : NodeLinterRule
    {
        /// <summary>
        /// Uniquely identifies the linter rule
        /// </summary>
        public override string Id => "069D2C93-4D89-467D-9C7D-5AC24F279D92";
        /// <summary>
        /// The severity level for when a rule is evaluated to true
        /// </summary>
        public override SeverityCodesEnum SeverityCode { get; } = SeverityCodesEnum.Error;
        /// <summary>
        /// A description of what the rule is meant to assess
        /// </summary>
        public override string Description => Resources.ErrorState_ActiveGateNodesError_Content;
        /// <summary>
        /// A suggested actionable item to help resolve a failed rule evaluation
        /// </summary>
        public override string CallToAction => Resources.ErrorState_ActiveGateNodesError_Action;
        /// <summary>
        /// The evaluation is based on if one of these collection of events is true.
        /// </summary>
        public override List<string> EvaluationTriggerEvents => new List<string>() {"Value"};

        /// <summary>
        /// Evaluates a NodeModel
        /// </summary>
        /// <param name="nodeModel">NodeModel from the WorkspaceModel</param>
        /// <param name="changedEvent">The changedEvent that prompted the evaluation</param>
        protected override RuleEvaluationStatusEnum EvaluateFunction(NodeModel nodeModel, string changedEvent)
        {
            // Only a Gate node whose Value is true fails. Every other node type, and a Gate set to
            // false, passes.
            if (nodeModel is Gate gateModel && gateModel.Value == true)
            {
                return RuleEvaluationStatusEnum.Failed;
            }

            return RuleEvaluationStatusEnum.Passed;
        }
        /// <summary>
        /// Evaluates the nodes in the WorkspaceModel
        /// </summary>
        /// <param name="workspaceModel">The graph in the View</param>
        /// <returns>A list of failed rule evaluation results or empty list</returns>
        protected override List<Tuple<RuleEvaluationStatusEnum, string>> InitFunction(WorkspaceModel workspaceModel)
        {
            List<Tuple<RuleEvaluationStatusEnum, string>> failedModels = new List<Tuple<RuleEvaluationStatusEnum, string>>();

            foreach (var node in workspaceModel.Nodes)
            {
                // The "initialize" label has no effect on the result, because EvaluateFunction
                // ignores the changed event.
                var result = EvaluateFunction(node, "initialize");
                // Only non-passing nodes are collected, so a workspace with no active Gate nodes
                // yields an empty list rather than null.
                if (result != RuleEvaluationStatusEnum.Passed)
                {
                    // The node GUID string is paired with the status so each failure can be traced
                    // back to its node.
                    var failedModel = Tuple.Create(result, node.GUID.ToString());
                    failedModels.Add(failedModel);
                }
            }
            return failedModels;
        }
    }
}
