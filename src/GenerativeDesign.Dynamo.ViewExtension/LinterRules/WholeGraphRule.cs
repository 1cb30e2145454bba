using System;
using System.Collections.Generic;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;

namespace GenerativeDesign.Dynamo.ViewExtension.LinterRules
{
    /// <summary>
    /// A graph rule of Error severity whose first evaluation is the same as any other.
    /// </summary>
    internal abstract class WholeGraphRule : GraphLinterRule
    {
        /// <summary>
        /// The severity level for when a rule is evaluated to true
        /// </summary>
        public override SeverityCodesEnum SeverityCode => SeverityCodesEnum.Error;

        /// <summary>
        /// Evaluates the graph when the rule is first initialised
        /// </summary>
        /// <param name="workspaceModel">The graph in the View</param>
        /// <returns>A list with the failed rule evaluation result or empty list</returns>
        protected override List<Tuple<RuleEvaluationStatusEnum, HashSet<string>>> InitFunction(WorkspaceModel workspaceModel)
        {
            // The rules in these files ignore changedEvent, so this first evaluation gives the
            // same result as any later one.
            var result = EvaluateFunction(workspaceModel, "initialize");
            // A passing result is dropped, so initialisation yields either an empty list or a list
            // with the single failed result.
            return result.Item1 == RuleEvaluationStatusEnum.Passed ? [] : [result];
        }
    }
}
