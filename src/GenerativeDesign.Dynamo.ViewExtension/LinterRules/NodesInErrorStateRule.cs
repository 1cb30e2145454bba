using System;
using System.Collections.Generic;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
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
    internal class NodesInErrorStateRule : NodeLinterRule
    {
        /// <summary>
        /// The code that links back to the documentation article"
        /// </summary>
        public override string Id => "121ECDA3-6E7A-49A7-8ADE-EF350E7E94F2";

        /// <summary>
        /// The severity of the error that is pushed to the Linter Warnings and Errors
        /// </summary>
        public override SeverityCodesEnum SeverityCode => SeverityCodesEnum.Error;

        /// <summary>
        /// What the Linter rule is doing / why it has been flagged
        /// </summary>
        public override string Description => Resources.ErrorState_NodesInErrorStateError_Content;

        /// <summary>
        /// What the user should do to resolve the rule
        /// </summary>
        public override string CallToAction => Resources.ErrorState_NodesInErrorStateError_Action;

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
             // Runs on every "State" change, so a node is flagged as soon as it enters the Error
             // state and cleared when it leaves it. Warning and other states pass.
             bool nodeInErrorState = nodeModel.State is ElementState.Error;
             // Custom node instances (Function) are never flagged here. UnresolvedCustomNodesRule
             // checks errored Function nodes and fails them only when no custom node info is
             // found.
             bool isFunction = nodeModel is Function;
             
             // Both conditions must hold. An errored non-Function fails, and an errored Function
             // passes this rule.
             if (nodeInErrorState && !isFunction) return RuleEvaluationStatusEnum.Failed;
             return RuleEvaluationStatusEnum.Passed;
             
        }

        /// <summary>
        /// This is called when the rule is first initialised
        /// </summary>
        /// <param name="workspaceModel">The updated workspace</param>
        /// <returns>A list of RuleEvaluationStatusEnum and GUID for any nodes that could fail (which will be evaluated) on initialisation</returns>
        protected override List<Tuple<RuleEvaluationStatusEnum, string>> InitFunction(WorkspaceModel workspaceModel)
        {
            // Stays empty when no node fails, so an empty workspace reports nothing.
            List<Tuple<RuleEvaluationStatusEnum, string>> retList = [];

            foreach (NodeModel node in workspaceModel.Nodes)
            {
                // The "initialize" argument is not read by EvaluateFunction, so startup results
                // match later evaluations exactly.
                RuleEvaluationStatusEnum result = EvaluateFunction(node, "initialize");
                // Only failing nodes are returned. Each is listed once, because every node in the
                // workspace is visited a single time.
                if (result != RuleEvaluationStatusEnum.Passed)
                {
                    // The node is identified by its GUID string.
                    Tuple<RuleEvaluationStatusEnum, string> resultTuple =
                        Tuple.Create(result, node.GUID.ToString());
                    retList.Add(resultTuple);
                }
            }

            return retList;
        }

    }

    /// <summary>
    /// Rule for results that must be cached. It currently passes every node and reports nothing on initialisation.
    /// </summary>
    public class RememberNodeRequiredRule : NodeLinterRule
    {
        /// <summary>
        /// The code that links back to the documentation article"
        /// </summary>
        public override string Id => "F08BACCB-17E4-4E64-93A7-588EF7E993D8";

        /// <summary>
        /// The severity of the error that is pushed to the Linter Warnings and Errors
        /// </summary>
        public override SeverityCodesEnum SeverityCode => SeverityCodesEnum.Error;

        /// <summary>
        /// What the Linter rule is doing / why it has been flagged
        /// </summary>
        public override string Description => Resources.ErrorState_NeedsCacheing_Content;

        /// <summary>
        /// What the user should do to resolve the rule
        /// </summary>
        public override string CallToAction => Resources.ErrorState_NeedsCacheing_Action;

        /// <summary>
        /// A list of the events that you want to fire where the rule is evaluated. Possible options are "Initialise", "SetOutput", "SetInput" or "ValueChanged" (as a list of strings)
        /// </summary>
        public override List<string> EvaluationTriggerEvents => [];

        /// <summary>
        /// This is called when the rule is evaluated
        /// </summary>
        /// <param name="nodeModel">The single node to test</param>
        /// <returns>The evaluation status. Input can be RuleEvaluationStatusEnum.Passed (no error) or RuleEvaluationStatusEnum.Failed</returns>
        protected override RuleEvaluationStatusEnum EvaluateFunction(NodeModel nodeModel, string changedEvent)
        {   
            // Every node always passes. EvaluationTriggerEvents is also empty, so this rule never
            // flags anything.
            return RuleEvaluationStatusEnum.Passed;
        }

        /// <summary>
        /// This is called when the rule is first initialised
        /// </summary>
        /// <param name="workspaceModel">The updated workspace</param>
        /// <returns>A list of RuleEvaluationStatusEnum and GUID for any nodes that could fail (which will be evaluated) on initialisation</returns>
        protected override List<Tuple<RuleEvaluationStatusEnum, string>> InitFunction(WorkspaceModel workspaceModel)
        {
            // Nothing is reported on initialisation either.
            return [];
        }
    }
}
