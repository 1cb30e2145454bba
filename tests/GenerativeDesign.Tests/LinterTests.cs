/*
 * Checks the extension's linter rules one problem at a time. Each test writes a graph that breaks
 * specific rules, opens it with the linter active, and reads the failing rules and node names from
 * Host.Failing. It then edits the workspace through property setters, commands or runs, and checks
 * that the failures clear or come back. The rules covered include duplicate input names, slider
 * steps, active gates, output types, missing inputs and outputs, duplicate file references,
 * modified graphs, and unresolved or erroring nodes.
 */
using System.IO;
using System.Linq;
using CoreNodeModels.Input;
using CoreNodeModels.Logic;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using GenerativeDesign.Dynamo.ViewExtension.LinterRules;
using Xunit;

namespace GenerativeDesign.Tests
{
    public class LinterTests
    {
        [Fact]
        public void EachProblemIsReportedOnItsNodesUntilItIsFixed()
        {
            using var host = new Host();
            // Both sliders are named Size and the second has step 0; Connect uses the latest
            // "Size", so the second slider feeds Area.
            var ws = host.OpenActive(new Dyn()
                .Node(Dyn.DoubleSlider, "Size", new { InputValue = 2.0, MinimumValue = 0.0, MaximumValue = 10.0, StepValue = 0.5 }, input: true)
                .Node(Dyn.DoubleSlider, "Size", new { InputValue = 3.0, MinimumValue = 0.0, MaximumValue = 10.0, StepValue = 0.0 }, input: true)
                .Node(Dyn.Gate, "Gate", new { InputValue = true })
                .Node(Dyn.Watch, "Area", output: true)
                .Connect("Size", "Area"));

            // Four rules fail at once: duplicate names lists both sliders, the zero step only the
            // second, the Gate because its value is true, and the Watch output.
            Assert.Equal(4, host.Failing().Count);
            Assert.Equal(["Size", "Size"], host.Failing()[nameof(DuplicateInputNamesRule)]);
            Assert.Equal(["Size"], host.Failing()[nameof(SliderStepValueRule)]);
            Assert.Equal(["Gate"], host.Failing()[nameof(ActiveGateNodeRule)]);
            Assert.Equal(["Area"], host.Failing()[nameof(UnsupportedOutputTypeRule)]);

            // Node returns the last Size, the zero-step one, so setting Step to 1 clears the step
            // rule and renaming it Width clears the duplicate names rule.
            var slider = (DoubleSlider)ws.Node("Size");
            slider.Step = 1;
            slider.Name = "Width";
            ((Gate)ws.Node("Gate")).Value = false;
            // UnsupportedOutputTypeRule remains until the graph runs and the Watch receives a
            // value.
            Assert.Equal([nameof(UnsupportedOutputTypeRule)], host.Failing().Keys);

            ws.Run();
            Assert.Empty(host.Failing());
        }

        [Fact]
        public void MissingInputsAndOutputsAndUnsupportedOutputType()
        {
            using var host = new Host();
            var ws = host.OpenActive(new Dyn()
                .Node(Dyn.String, "Label", new { InputValue = "text" })
                .Node(Dyn.Watch, "Shown")
                .Connect("Label", "Shown"));
            // Keys are ordered so the assertion does not rest on dictionary key order.
            Assert.Equal([nameof(GraphNeedsInputNodesRule), nameof(GraphNeedsOutputNodesRule)], host.Failing().Keys.Order());

            // Setting the flags directly on the node models is enough for the input and output
            // rules to clear; after the run only the output type of the Watch still fails.
            ws.Node("Label").IsSetAsInput = true;
            ws.Node("Shown").IsSetAsOutput = true;
            ws.Run();
            Assert.Equal([nameof(UnsupportedOutputTypeRule)], host.Failing().Keys);
        }

        [Fact]
        public void FileReferencesWithTheSameNameButNotTheSamePathFailOnlyWhileEnabled()
        {
            using var host = new Host();
            // Both paths share the file name data.csv in different folders, and Again reuses
            // First's exact path.
            string first = Path.Combine(host.Folder, "a", "data.csv"), second = Path.Combine(host.Folder, "b", "data.csv");
            var ws = host.OpenActive(new Dyn()
                .Node(Dyn.FilePath, "First", new { InputValue = first })
                .Node(Dyn.FilePath, "Second", new { InputValue = second })
                .Node(Dyn.FilePath, "Again", new { InputValue = first }));
            // While isEnabled is false, the rule reports nothing even for these clashes.
            Assert.DoesNotContain(nameof(DuplicateFileReferenceNamesRule), host.Failing().Keys);

            try
            {
                // "Save dependent files" checked, as the view extension does
                DuplicateFileReferenceNamesRule.isEnabled = true;
                // InitializeBase re-evaluates the open workspace, so the static flag takes effect
                // without reopening the graph.
                host.Extension.LinterRules.OfType<DuplicateFileReferenceNamesRule>().Single().InitializeBase(ws);
                // Again fails along with First and Second even though its path equals First's,
                // because its name still clashes with Second's different path.
                Assert.Equal(["Again", "First", "Second"], host.Failing()[nameof(DuplicateFileReferenceNamesRule)]);

                // Pointing Second at First's path leaves one name with one path, so the rule
                // clears.
                new DynamoModel.UpdateModelValueCommand(ws.Node("Second").GUID.ToString(), "Value", first).Execute(host.Model);
                Assert.DoesNotContain(nameof(DuplicateFileReferenceNamesRule), host.Failing().Keys);
            }
            finally
            {
                // isEnabled is static, so it is reset even when an assertion fails, which keeps
                // other tests from seeing it set.
                DuplicateFileReferenceNamesRule.isEnabled = false;
            }
        }

        [Fact]
        public void GraphModifiedFailsInManualModeUntilTheGraphRuns()
        {
            using var host = new Host();
            var ws = host.OpenActive(new Dyn().Node(Dyn.IntegerSlider, "Count", new { InputValue = 1, MinimumValue = 0, MaximumValue = 9, StepValue = 1 }, input: true));
            // The command marks the graph as modified; switching to Manual afterwards turns that
            // pending change into a failure.
            new DynamoModel.UpdateModelValueCommand(ws.Node("Count").GUID.ToString(), "Value", "5").Execute(host.Model);
            ws.RunSettings.RunType = RunType.Manual;
            Assert.Contains(nameof(GraphModifiedRule), host.Failing().Keys);

            ws.Run();
            Assert.DoesNotContain(nameof(GraphModifiedRule), host.Failing().Keys);

            // A new change after the run makes the rule fail again.
            new DynamoModel.UpdateModelValueCommand(ws.Node("Count").GUID.ToString(), "Value", "6").Execute(host.Model);
            Assert.Contains(nameof(GraphModifiedRule), host.Failing().Keys);
        }

        [Fact]
        public void UnresolvedNodesCustomNodesAndNodesInError()
        {
            using var host = new Host();
            var inner = System.Guid.NewGuid();
            // Outer's definition contains a custom node pointing at inner, a GUID with no
            // definition of its own.
            new Dyn("Outer", System.Guid.NewGuid()).Node(Dyn.CustomNode, "Inner", new { FunctionSignature = inner }).Save(Path.Combine(host.Definitions, "Outer.dyf"));
            var fine = System.Guid.NewGuid();
            new Dyn("Fine", fine).Node(Dyn.Number, "One", new { InputValue = "1" }).Save(Path.Combine(host.Definitions, "Fine.dyf"));
            // Registers both .dyf files so Outer and Fine are known by their FunctionId.
            host.Model.CustomNodeManager.AddUninitializedCustomNodesInPath(host.Definitions);
            var outer = host.Model.CustomNodeManager.NodeInfos.Single(i => i.Name == "Outer").FunctionId;

            // Wall's ConcreteType is one this model does not resolve, as the first assertion
            // shows; Missing points at a GUID with no definition.
            var ws = host.OpenActive(new Dyn()
                .Node("Revit.Elements.Wall", "Wall")
                .Node(Dyn.CustomNode, "Missing", new { FunctionSignature = System.Guid.NewGuid() })
                .Node(Dyn.CustomNode, "Outer", new { FunctionSignature = outer })
                .Node(Dyn.CustomNode, "Fine", new { FunctionSignature = fine })
                .Node(Dyn.Number, "Broken", new { InputValue = "1" }));
            // The error state is set directly, without running the graph.
            ws.Node("Broken").State = ElementState.Error;

            Assert.Equal(["Wall"], host.Failing()[nameof(UnresolvedNodesRule)]);
            // Missing has no definition and Outer depends on one that is missing, while Fine
            // resolves and is not listed.
            Assert.Equal(["Missing", "Outer"], host.Failing()[nameof(UnresolvedCustomNodesRule)]);
            Assert.Equal(["Broken"], host.Failing()[nameof(NodesInErrorStateRule)]);
        }
    }
}
