/*
 * Exercises the extension's workspace-level behaviour through a Host that loads it into a
 * DynamoModel. It covers how default study settings are written into saved graphs, and how the
 * player delegates read, change, run and serialize a graph's input and output nodes. It also
 * covers when the client process may start. Each test builds its .dyn with the Dyn writer and
 * opens it through the Host. It checks results either in the saved JSON or in the delegates' JSON
 * strings, which are deserialized into PlayerItemNode records.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamo.Graph.Nodes;
using Dynamo.ViewModels;
using DynamoPlayer;
using GenerativeDesign.Dynamo.ViewExtension;
using GenerativeDesign.Dynamo.ViewExtension.DynamoPlayerExtension;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GenerativeDesign.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// Reads a saved .dyn back and returns the DefaultStudySettings string from the
        /// ExtensionWorkspaceData entry named for the extension; Single throws if that entry is
        /// absent or repeated, so a save that drops or duplicates it fails the test.
        /// </summary>
        private static string SavedSettings(string path)
            => (string)JObject.Parse(File.ReadAllText(path))["ExtensionWorkspaceData"].Single(d => (string)d["Name"] == "Generative Design")["Data"]["DefaultStudySettings"];

        [Fact]
        public void StudySettingsAreKeptInTheSavedGraph()
        {
            using var host = new Host();
            // This graph already carries settings with Method Optimize under the extension's own
            // UniqueId, so the extension finds them as its own data when the file is opened.
            var withSettings = new Dyn().With("ExtensionWorkspaceData", JArray.FromObject(new[]
            {
                new { ExtensionGuid = host.Extension.UniqueId, Name = "Generative Design", Data = new { DefaultStudySettings = "{\"Method\":\"Optimize\"}" } }
            })).Save(Path.Combine(host.Folder, "WithSettings.dyn"));
            var without = new Dyn().Save(Path.Combine(host.Folder, "Without.dyn"));
            // Activation comes after both files are written and before either is opened.
            host.Activate();

            // settings of an upgraded study go only where the graph has none yet
            var ws = host.Open(withSettings);
            // Saving twice, once from the open workspace and once after reopening the written
            // file, checks that Optimize survives a full round trip and not only the in-memory
            // state.
            host.Extension.existingDefaultStudySettings = "{\"Method\":\"Randomize\"}";
            host.Model.SaveWorkspace(ws, withSettings);
            host.Model.SaveWorkspace(host.Open(withSettings), withSettings);
            Assert.Equal("{\"Method\":\"Optimize\"}", SavedSettings(withSettings));

            // The graph that had no settings receives the pending Randomize value on its first
            // save.
            host.Model.SaveWorkspace(host.Open(without), without);
            Assert.Equal("{\"Method\":\"Randomize\"}", SavedSettings(without));
        }

        [Fact]
        public void ClientRequestsReadSetAndRunTheGraphInputs()
        {
            using var host = new Host();
            // data.csv is never written; only its path is sent later as an input value.
            var data = Path.Combine(host.Folder, "data.csv");
            // Ten nodes are marked as inputs and the Watch as an output, while Hidden is neither
            // and must stay out of the player list; only Ratio feeds Result.
            var ws = host.Open(new Dyn()
                .Node(Dyn.IntegerSlider, "Count", new { InputValue = 3, MinimumValue = 1, MaximumValue = 9, StepValue = 1 }, input: true)
                .Node(Dyn.IntegerSlider64Bit, "Big", new { InputValue = 5, MinimumValue = 0, MaximumValue = 50, StepValue = 5 }, input: true)
                .Node(Dyn.DoubleSlider, "Ratio", new { InputValue = 0.5, MinimumValue = 0.0, MaximumValue = 1.0, StepValue = 0.1 }, input: true)
                .Node(Dyn.Number, "Height", new { InputValue = "" }, input: true)
                .Node(Dyn.String, "Label", new { InputValue = "A" }, input: true)
                .Node(Dyn.Boolean, "Flip", new { InputValue = true }, input: true)
                .Node(Dyn.FilePath, "Data", new { InputValue = "" }, input: true)
                .Node(Dyn.DirectoryPath, "Out", new { InputValue = host.Folder }, input: true)
                .Node(Dyn.DropDown, "Shape", new { Items = new[] { "Box", "Tube" }, SelectedIndex = 0 }, input: true)
                .Node(Dyn.Selection, "Site", new { InstanceId = new[] { "7", "8" } }, input: true)
                .Node(Dyn.Watch, "Result", output: true)
                .Node(Dyn.String, "Hidden", new { InputValue = "not an input" })
                .Connect("Ratio", "Result")
                .Save(Path.Combine(host.Folder, "Study.dyn")));

            // a graph that cannot be opened is no graph to act on: the study stays the current one
            var broken = Path.Combine(host.Folder, "Broken.dyn");
            File.WriteAllText(broken, "not a graph");
            Assert.False(DynamoModelDelegates.OpenGraph(new DynamoViewModel(host.Model), broken));
            Assert.Same(ws, host.Workspace);

            Assert.True(DynamoModelDelegates.GetInputsFromWorkspace(ws, out var inputs));
            // The dictionary is keyed by NickName, so it would throw if two listed nodes shared a
            // name; the expected type string has one entry per marked node in the order they were
            // added, with Hidden absent.
            var nodes = JsonConvert.DeserializeObject<List<PlayerItemNode>>(inputs).ToDictionary(n => n.NickName);
            Assert.Equal("slider,slider,slider,edit,string,bool,filename,directory,dropdown,selector,watch",
                string.Join(",", nodes.Values.Select(n => n.Type)));
            // Numbers come back as strings; the tuple compares Value, Min, Max, Step and IsInt in
            // one assertion.
            Assert.Equal(("3", "1", "9", "1", true), (nodes["Count"].Value, nodes["Count"].Min, nodes["Count"].Max, nodes["Count"].Step, nodes["Count"].IsInt));
            Assert.True(nodes["Big"].IsInt);
            Assert.False(nodes["Ratio"].IsInt);
            // Height and Data were saved with empty values, which is what flags them as needing
            // action.
            Assert.True(nodes["Height"].ActionNeeded);
            Assert.True(nodes["Data"].ActionNeeded);
            Assert.Equal(["0:Box", "1:Tube"], nodes["Shape"].ChoiceList);
            // Dropdown values are "index:item" pairs; the selection value joins its instance ids,
            // and ExtraInfoText counts them: 2 for ids 7 and 8.
            Assert.Equal(("0:Box", "7,8", "2"), (nodes["Shape"].Value, nodes["Site"].Value, nodes["Site"].ExtraInfoText));
            // Result has no value until the graph runs.
            Assert.Null(nodes["Result"].Value);

            // The boolean argument decides the outcome: with false, the empty Height and Data give
            // InputsNeeded, and with true the same graph reports Ok.
            Assert.True(DynamoModelDelegates.ComputeGraphState(ws, false, out var status));
            Assert.Equal(GraphStatus.InputsNeeded, status);
            Assert.True(DynamoModelDelegates.ComputeGraphState(ws, true, out status));
            Assert.Equal(GraphStatus.Ok, status);

            // Each update is an {Id, Name, Value} record addressed by node GUID; Flip is sent as
            // "False" and Shape in the "1:Tube" pair format read back above.
            var updates = new[] { ("Count", "7"), ("Ratio", "0.25"), ("Height", "12"), ("Flip", "False"), ("Data", data), ("Shape", "1:Tube") }
                .Select(u => new Dictionary<string, string> { ["Id"] = ws.Node(u.Item1).GUID.ToString(), ["Name"] = "Value", ["Value"] = u.Item2 });
            Assert.True(DynamoModelDelegates.SetInputsToWorkspace(host.Model, JsonConvert.SerializeObject(updates)));
            // The node is found by Name directly here, rather than with the Node helper, which
            // picks the last match.
            Assert.True(ws.Nodes.Single(n => n.Name == "Count").IsModified);
            Assert.True(DynamoModelDelegates.RunWorkspace(ws));
            nodes = JsonConvert.DeserializeObject<List<PlayerItemNode>>(BasicNodesHandlers.StringifyInputNodes(ws)).ToDictionary(n => n.NickName);
            Assert.Equal(("7", "0.25", "12", "False", data, "1:Tube"),
                (nodes["Count"].Value, nodes["Ratio"].Value, nodes["Height"].Value, nodes["Flip"].Value, nodes["Data"].Value, nodes["Shape"].Value));
            // After the run the Watch carries Ratio's 0.25 as a serialized object with Text, an
            // empty Value and null Children.
            Assert.Equal("{\"Text\":\"0.25\",\"Value\":\"\",\"Children\":null}", nodes["Result"].Value);
            // With Height and Data now filled, the false argument also reports Ok.
            Assert.True(DynamoModelDelegates.ComputeGraphState(ws, false, out status));
            Assert.Equal(GraphStatus.Ok, status);

            Assert.True(DynamoModelDelegates.GetGraphFromWorkspace(ws, out var graph));
            var json = JObject.Parse(graph);
            // The count of 12 includes every node, even the Hidden one that is not an input.
            Assert.Equal(12, json["Nodes"].Count());
            Assert.Equal("0.25", (string)json["Inputs"].Single(i => (string)i["Name"] == "Ratio")["Value"]);
            Assert.NotNull(json["View"]);
        }

        [Fact]
        public void ClientStartsOnlyWithAPlayerServerAndAnInstalledClient()
        {
            // With no PlayerServer stored, the client refuses to start.
            var client = new RefineryClientProcess();
            Assert.False(client.StartPlaylistApp());

            using var host = new Host();
            var server = new PlayerServer(new PlayerHostDynamoDefault(host.Model, new DynamoPlayerLogger<PlayerHostDynamoDefault>()),
                new DynamoPlayerLogger<PlayerServer>(), null);
            // Storing a started server makes CanExecute true, yet StartPlaylistApp still returns
            // false and the state stays Closed, since the test's name ties starting to an
            // installed client as well.
            server.Start(PlayerServer.Owner.Extension);
            PlayerServer.Store(server);
            try
            {
                Assert.True(RefineryClientProcess.CanExecute());
                Assert.False(client.StartPlaylistApp());
                Assert.Equal(PlayerAppProcess.AppState.Closed, client.State);
            }
            finally
            {
                // End runs even when an assertion fails, and the check after it shows that no
                // player server can be found once the client has ended.
                client.End();
            }
            Assert.Null(RefineryClientProcess.GetExistingPlayerServer());
        }
    }
}
