using System;
using System.Collections.Generic;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;
using GenerativeDesign.Dynamo.ViewExtension.Properties;

namespace GenerativeDesign.Dynamo.ViewExtension.LinterRules
{
    /// <summary>
    /// For Dynamo 3.0+
    /// </summary>
    internal class UnresolvedNodesRule : NodeLinterRule
    {
        /// <summary>
        /// The code that links back to the documentation article"
        /// </summary>
        public override string Id => "D01277D6-B3DC-419C-8F7E-BB635750990A";

        /// <summary>
        /// The severity of the error that is pushed to the Linter Warnings and Errors
        /// </summary>
        public override SeverityCodesEnum SeverityCode => SeverityCodesEnum.Error;

        /// <summary>
        /// What the Linter rule is doing / why it has been flagged
        /// </summary>
        public override string Description => Resources.ErrorState_UnresolvedNodesError_Content;

        /// <summary>
        /// What the user should do to resolve the rule
        /// </summary>
        public override string CallToAction => Resources.ErrorState_UnresolvedNodesError_Action;

        /// <summary>
        /// A list of the events that you want to fire where the rule is evaluated. Possible options are "Initialise", "SetOutput", "SetInput" or "ValueChanged" (as a list of strings)
        /// </summary>
        public override List<string> EvaluationTriggerEvents => ["State"];

        /// <summary>
        /// This is called when the rule is evaluated
        /// </summary>
        /// <param name="nodeModel">The single node to test</param>
        /// <returns>The evaluation status. Input can be RuleEvaluationStatusEnum.Passed (no error) or RuleEvaluationStatusEnum.Failed</returns>
        protected override RuleEvaluationStatusEnum EvaluateFunction(
            NodeModel nodeModel, string changedEvent)
        {   
            // The result depends only on the node's type. Every DummyNode fails and every other
            // node passes, whatever its State. The "State" trigger just re-runs this type check.
            if (nodeModel is DummyNode) return RuleEvaluationStatusEnum.Failed;
            return RuleEvaluationStatusEnum.Passed;
        }

        /// <summary>
        /// This is called when the rule is first initialised
        /// </summary>
        /// <param name="workspaceModel">The updated workspace</param>
        /// <returns>A list of RuleEvaluationStatusEnum and GUID for any nodes that could fail (which will be evaluated) on initialisation</returns>
        protected override List<Tuple<RuleEvaluationStatusEnum, string>> InitFunction(WorkspaceModel workspaceModel)
        {
            // Stays empty when the workspace holds no DummyNode.
            List<Tuple<RuleEvaluationStatusEnum, string>> retList = [];

            foreach (NodeModel node in workspaceModel.Nodes)
            {
                // Startup applies the same type check to every node, so placeholders loaded with
                // the graph are reported immediately.
                RuleEvaluationStatusEnum result = EvaluateFunction(node, "initialize");
                if (result != RuleEvaluationStatusEnum.Passed)
                {
                    // Each failing node is listed once by its GUID string.
                    Tuple<RuleEvaluationStatusEnum, string> resultTuple =
                        Tuple.Create(result, node.GUID.ToString());
                    retList.Add(resultTuple);
                }
            }

            return retList;
        }
    }
}
