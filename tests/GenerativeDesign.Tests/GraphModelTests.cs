/*
 * Checks two graph-shape linter rules, RememberNodeRequiredRule and ImpossibleNodeRequiredRule.
 * Each test builds small graphs of function nodes with the Dyn writer, opens them with the linter
 * active, and reads failures by node name through Host.Failing. It then edits the live workspace
 * and checks that the failure list shrinks.
 */
using System.Linq;
using GenerativeDesign.Dynamo.ViewExtension.LinterRules;
using Xunit;

namespace GenerativeDesign.Tests
{
    public class GraphModelTests
    {
        /// <summary>
        /// Adds a DSFunction node whose FunctionSignature is the creation name that picks the
        /// library function it calls.
        /// </summary>
        private static Dyn Function(Dyn graph, string name, string creationName) => graph.Node(Dyn.Function, name, new { FunctionSignature = creationName });

        [Fact]
        public void HostNodesFeedingGeometryNeedCachingUntilARememberNodeSitsBetween()
        {
            using var host = new Host();
            // Walls feeds Area directly and Picked feeds Length, so both host sources reach
            // geometry without passing through Remember, which is present but unconnected.
            var graph = Function(Function(Function(new Dyn(), "Walls", "Revit.Elements.Wall.ByCurveAndHeight"),
                "Area", "Autodesk.DesignScript.Geometry.Surface.Area"), "Remember", "DSCore.Data.Remember@var[]..[]")
                .Node(Dyn.Selection, "Picked", new { InstanceId = new[] { "42" } });
            Function(graph, "Length", "Autodesk.DesignScript.Geometry.Curve.Length")
                .Connect("Walls", "Area").Connect("Picked", "Length");
            var ws = host.OpenActive(graph);
            // Failing sorts names, so Picked comes before Walls.
            Assert.Equal(["Picked", "Walls"], host.Failing()[nameof(RememberNodeRequiredRule)]);

            // the user puts the Remember node between, while the linter is active
            ws.Disconnect(ws.Connectors.Single(c => c.Start.Owner.Name == "Walls"));
            // Rewires Walls through Remember's single input and output, which leaves only Picked
            // failing.
            ws.Connect(ws.Node("Walls"), 0, ws.Node("Remember"), 0);
            ws.Connect(ws.Node("Remember"), 0, ws.Node("Area"), 0);
            Assert.Equal(["Picked"], host.Failing()[nameof(RememberNodeRequiredRule)]);
        }

        [Fact]
        public void HostNodesDownstreamOfAnInputAreImpossibleUnlessBehindAGate()
        {
            using var host = new Host();
            // Count drives Walls directly, while Levels reaches Floors only through Gate, so only
            // Walls fails.
            var graph = new Dyn()
                .Node(Dyn.IntegerSlider, "Count", new { InputValue = 1, MinimumValue = 0, MaximumValue = 9, StepValue = 1 }, input: true)
                .Node(Dyn.IntegerSlider, "Levels", new { InputValue = 1, MinimumValue = 0, MaximumValue = 9, StepValue = 1 }, input: true)
                .Node(Dyn.Gate, "Gate");
            Function(Function(graph, "Walls", "Revit.Elements.Wall.ByCurveAndHeight"), "Floors", "Revit.Elements.Floor.ByOutline")
                .Connect("Count", "Walls").Connect("Levels", "Gate").Connect("Gate", "Floors");
            var ws = host.OpenActive(graph);
            Assert.Equal(["Walls"], host.Failing()[nameof(ImpossibleNodeRequiredRule)]);

            // Unmarking Count as an input clears the rule, even though the connection stays; the
            // rule follows input marking.
            ws.Node("Count").IsSetAsInput = false;
            Assert.DoesNotContain(nameof(ImpossibleNodeRequiredRule), host.Failing().Keys);
        }
    }
}
