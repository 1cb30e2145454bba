/*
 * Drives an open Dynamo session for a player client: it opens a graph file, reads its marked input
 * nodes as JSON, writes input values back, runs the graph and judges whether it ran cleanly.
 * DynamoModelWorkflows is the entry point. Each of its graph methods first makes the requested
 * file the current workspace through DynamoModelDelegates.OpenGraph, then applies one delegate to
 * dynamoViewModel.CurrentSpace. BasicNodesHandlers turns input nodes into PlayerItemNode records
 * serialized as a JSON array. It uses SelectionBaseNodeHandler to reach selection nodes by
 * reflection and WatchNodeHandler to turn watch values into a tree. GetGraphFromWorkspace
 * re-serializes the live workspace and splices its Nodes, Inputs and Bindings into the saved
 * file's JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.Wpf.Extensions;
using Dynamo.Wpf.Properties;
using DynamoPlayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GenerativeDesign.Dynamo.ViewExtension.DynamoPlayerExtension
{
    #region dynamo model delegates

    /// <summary>
    /// Contains all functions that access Dynamo model
    /// </summary>
    internal class DynamoModelDelegates
    {
        /// <summary>
        /// Returns true only if graphPath is the current workspace once the method ends. It returns
        /// false for a null view model, an empty path or a path with no file on disk, and also when
        /// opening did not make the file current.
        /// </summary>
        public static Boolean OpenGraph(global::Dynamo.ViewModels.DynamoViewModel dynamoViewModel, String graphPath)
        {
            if (dynamoViewModel == null || String.IsNullOrEmpty(graphPath) || !File.Exists(graphPath))
            {
                LogMessage.Error("Open Graph : invalid input params");
                return false;
            }

            // The whole path strings are compared ignoring case, so "C:\G\a.dyn" matches
            // "c:\g\A.DYN", but a relative and an absolute spelling of the same file do not match.
            bool isCurrentGraph() => dynamoViewModel.CurrentSpace.FileName != null && dynamoViewModel.CurrentSpace.FileName.Equals(graphPath, StringComparison.InvariantCultureIgnoreCase);

            // don't open the graph if it is already open (keeps editor state)
            if (isCurrentGraph())
            {
                return true;
            }

            DynamoModel.OpenFileCommand cmd = new DynamoModel.OpenFileCommand(graphPath, true);
            // The command runs through the view model and its outcome is not returned, so success
            // is judged afterwards by checking the current file again.
            dynamoViewModel.OpenIfSavedCommand.Execute(cmd);

            // false when the user cancelled or the graph could not be opened
            return isCurrentGraph();
        }

        /// <summary>
        /// Returns true for any non-null workspace. inputs can still be null, because
        /// StringifyInputNodes returns null when no node qualifies.
        /// </summary>
        public static Boolean GetInputsFromWorkspace(HomeWorkspaceModel workspace, out String inputs)
        {
            inputs = null;
            if (workspace == null)
            {
                LogMessage.Error("GetInputsFromWorkspace : invalid input params");
                return false;
            }
            
            // No nodeId is passed, so every qualifying node in the workspace is listed, not just
            // one.
            inputs = BasicNodesHandlers.StringifyInputNodes(workspace);

            return true;
        }

        /// <summary>
        /// Applies a JSON array of objects to the model's nodes. The array has the shape
        /// StringifyInputNodes writes, and each object is read as a string-to-string map.
        /// ExecuteNextPlayerItem clears ChoiceList, which is an array, before NodeDetails reaches
        /// this point.
        /// </summary>
        public static Boolean SetInputsToWorkspace(DynamoModel dynamoModel, String inputs)
        {
            if (dynamoModel == null || String.IsNullOrEmpty(inputs))
            {
                LogMessage.Error("SetInputsToWorkspace : invalid input params");
                return false;
            }

            // Malformed JSON throws out of this method. A JSON null literal gives a null list, no
            // node is changed and true is still returned.
            List<Dictionary<string, string>> inputNodes = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(inputs);
            if (inputNodes != null)
            {
                foreach (Dictionary<string, string> item in inputNodes)
                {
                    // Entries without all of Id, Name and Value are skipped silently, and the
                    // remaining entries are still applied.
                    if (!(item.ContainsKey("Id") && item.ContainsKey("Name") && item.ContainsKey("Value")))
                        continue;
                    // Id is the node GUID string, Name is the property to update ("Value" as
                    // written by StringifyInputNodes) and Value is the new text.
                    var updateValueCmd = new DynamoModel.UpdateModelValueCommand(item["Id"], item["Name"], item["Value"]);
                    updateValueCmd.Execute(dynamoModel);
                }
            }

            return true;
        }

        /// <summary>
        /// Scans the nodes in workspace order. It returns InputsNeeded at the first marked input
        /// with nothing chosen, otherwise Warnings if any other node is in a state other than
        /// Active or Dead, otherwise Ok. The Boolean result is false only for a null workspace.
        /// </summary>
        public static Boolean ComputeGraphState(HomeWorkspaceModel workspace, Boolean ignoreMissingInputs, out GraphStatus graphStatus)
        {
            graphStatus = GraphStatus.Ok;
            if (workspace == null)
            {
                LogMessage.Error("ComputeGraphState : invalid input params");
                return false;
            }

            foreach (NodeModel node in workspace.Nodes)
            {
                // special case file browse node
                if (node is FileSystemBrowser fsb)
                {
                    // With ignoreMissingInputs set, file and directory browsers are skipped
                    // entirely, so their state never affects the status.
                    if (ignoreMissingInputs)
                        continue;

                    if (node.IsSetAsInput) // is the node marked as an input ?
                    {
                        // An empty value, or one ending in the "no file selected" resource text,
                        // counts as missing input.
                        if (BasicNodesHandlers.isEmptyFileOrDir(fsb))
                        {
                            graphStatus = GraphStatus.InputsNeeded;
                            return true;
                        }
                    }

                    continue;
                }

                // Active and Dead are both treated as healthy. Any other state is examined below.
                if (node.State != ElementState.Active &&
                    node.State != ElementState.Dead)
                {
                    // known cases : 
                    // watch node
                    // input node

                    if (node.State == ElementState.Warning)
                    {
                        // first input node with missing required input
                        if (node.IsInputNode && node.IsSetAsInput)
                        {
                            // Selection nodes are found by their SelectionBase<,> ancestry,
                            // because their generic type arguments are not known here.
                            var selectionBaseNode = SelectionBaseNodeHandler.Cast(node);
                            if (selectionBaseNode != null)
                            {
                                if (ignoreMissingInputs)
                                    continue;
                                // A warning on a selection node counts as missing input only when
                                // its selection is empty. If something is selected, the warning is
                                // ignored.
                                if (!selectionBaseNode.Selection.Any())
                                {
                                    graphStatus = GraphStatus.InputsNeeded;
                                    return true;
                                }
                                continue;
                            }

                            // A dropdown with SelectedIndex -1 has no choice made.
                            if (node is DSDropDownBase dropdown)
                            {
                                if (ignoreMissingInputs)
                                    continue;
                                else if (dropdown.SelectedIndex < 0)
                                {
                                    graphStatus = GraphStatus.InputsNeeded;
                                    return true;
                                }
                            }

                            // Marked inputs of any other kind, and dropdowns with a choice made,
                            // are not counted as warnings even when in Warning state.
                            continue;
                        }
                        else
                        {
                            // The scan continues after this, so a later missing input still
                            // changes the result. For example, a warning math node followed by a
                            // selection input with an empty selection returns InputsNeeded.
                            graphStatus = GraphStatus.Warnings;
                            continue;
                        }
                    }
                    // Any state other than Active, Dead or Warning also maps to Warnings.
                    graphStatus = GraphStatus.Warnings;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false with resultGraph null for a null workspace or when any step throws.
        /// Otherwise resultGraph is the saved file's JSON with three sections replaced by their
        /// live versions.
        /// </summary>
        public static Boolean GetGraphFromWorkspace(HomeWorkspaceModel workspace, out String resultGraph)
        {
            resultGraph = null;
            if (workspace == null)
            {
                LogMessage.Error("GetGraphFromWorkspace : invalid input params");
                return false;
            }

            bool success = true;
            resultGraph = null;

            try
            {
                // Errors during serialization are marked handled and printed to the console, so a
                // failing member is skipped instead of aborting the whole workspace.
                var settings = new JsonSerializerSettings
                {
                    Error = (sender, args) =>
                    {
                        args.ErrorContext.Handled = true;
                        Console.WriteLine(args.ErrorContext.Error);
                    },
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    TypeNameHandling = TypeNameHandling.Objects,
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    Culture = System.Globalization.CultureInfo.InvariantCulture,
                    Converters = new List<JsonConverter>
                    {
                        new ConnectorConverter(null),
                        new WorkspaceWriteConverter(null),
                        new DummyNodeWriteConverter(),
                        new TypedParameterConverter()
                    },
                    ReferenceResolverProvider = () =>
                    {
                        return new IdReferenceResolver();
                    },

                };

                // serialize the workspace
                var json = JsonConvert.SerializeObject(workspace, settings);

                // replace the "$type" with "ConcreteType"
                var regex = new Regex("\\$type");
                // TypeNameHandling.Objects makes Newtonsoft write type names under "$type". Each
                // occurrence is renamed to ConcreteType.
                json = regex.Replace(json, "ConcreteType");

                // merge the serialized workspace back
                JObject pseudoGraph = JObject.Parse(json);

                var nodes = pseudoGraph.GetValue("Nodes");
                var inputs = pseudoGraph.GetValue("Inputs");
                var bindings = pseudoGraph.GetValue("Bindings");

                // The saved file at workspace.FileName is read, so an unsaved workspace or a
                // missing file throws and ends in the catch. All top-level sections other than
                // Nodes, Inputs and Bindings keep their saved content.
                JObject originalGraph = JObject.Parse(File.ReadAllText(workspace.FileName));
                originalGraph.Remove("Nodes");
                originalGraph.Add("Nodes", nodes);
                originalGraph.Remove("Inputs");
                originalGraph.Add("Inputs", inputs);
                originalGraph.Remove("Bindings");
                originalGraph.Add("Bindings", bindings);

                resultGraph = originalGraph.ToString();
            }
            catch (Exception)
            {
                // Any exception, including a parse or file-read failure, ends here with false and
                // a null resultGraph.
                success = false;
            }

            return success;
        }

        public static Boolean RunWorkspace(HomeWorkspaceModel workspace)
        {
            if (workspace == null)
            {
                LogMessage.Error("RunWorkspace : invalid input params");
                return false;
            }

            // True means only that Run was called. Whether the run went well is judged separately
            // by ComputeGraphState.
            workspace.Run();

            return true;
        }

    }

    #endregion
    
    #region player model back end

    /// <summary>
    /// Silent graph execution tools
    /// </summary>
    public enum GraphStatus
    {
        Ok = 0,
        Warnings = 1,
        /// <summary>
        /// ComputeGraphState gives InputsNeeded precedence: it returns as soon as it finds a
        /// missing input, even after Warnings was set.
        /// </summary>
        InputsNeeded = 2
    }

    /// <summary>
    /// Bundles front-end calls
    /// </summary>
    public class DynamoModelWorkflows
    {
        /// <summary>
        /// Taken once from the Dynamo window, and every workflow method acts on this view model.
        /// </summary>
        private readonly global::Dynamo.ViewModels.DynamoViewModel dynamoViewModel;

        public DynamoModelWorkflows(ViewLoadedParams viewLoadedParams)
        {
            // The cast throws if the window's DataContext is not a DynamoViewModel.
            this.dynamoViewModel = (global::Dynamo.ViewModels.DynamoViewModel)viewLoadedParams.DynamoWindow.DataContext;
        }

        public Boolean GetInputsFromGraph(String graphPath, out String inputs)
        {
            inputs = null;
            bool success = DynamoModelDelegates.OpenGraph(this.dynamoViewModel, graphPath);

            if (success)
            {
                // If the current space is not a HomeWorkspaceModel, the as-cast yields null and
                // the delegate returns false.
                success = DynamoModelDelegates.GetInputsFromWorkspace(this.dynamoViewModel.CurrentSpace as HomeWorkspaceModel,  out inputs);
            }

            return success;
        }

        public Boolean SetInputsToGraph(String graphPath, String inputs)
        {
            bool success = DynamoModelDelegates.OpenGraph(this.dynamoViewModel, graphPath);

            if (success)
            {
                // Works on the model rather than on a workspace, because the update commands
                // locate nodes by GUID.
                success = DynamoModelDelegates.SetInputsToWorkspace(this.dynamoViewModel.Model, inputs);
            }

            return success;
        }

        public Boolean ComputeGraphStatus(String graphPath, Boolean ignoreMissingInputs, out GraphStatus graphStatus)
        {
            graphStatus = GraphStatus.Ok;
            // When the graph is already current, opening does nothing, so the state left by the
            // last run is what gets inspected.
            bool success = DynamoModelDelegates.OpenGraph(this.dynamoViewModel, graphPath);

            if (success)
            {
                success = DynamoModelDelegates.ComputeGraphState(this.dynamoViewModel.CurrentSpace as HomeWorkspaceModel, ignoreMissingInputs, out graphStatus);
            }

            return success;
        }

        public Boolean OpenGraph(String graphPath)
        {
            return DynamoModelDelegates.OpenGraph(this.dynamoViewModel, graphPath);
        }

        public Boolean RunGraph(String graphPath, String inputs)
        {
            // Short-circuits: nothing runs if opening fails or the inputs string is empty.
            return SetInputsToGraph(graphPath, inputs) &&
                   DynamoModelDelegates.RunWorkspace(this.dynamoViewModel.CurrentSpace as HomeWorkspaceModel);
        }

        /// <summary>
        /// Writes the JSON to a temp .dyn file and opens it. The file name is the JSON "Name"
        /// value, a dash and the content's hash code. For example, Name "Tower" with hash 12345
        /// gives "Tower-12345.dyn". A missing Name gives a name starting with "-".
        /// </summary>
        public Boolean OpenJsonAsGraph(String filecontents)
        {
            // Construct a temporary file from the json content bytes
            string fileName = ((string)JObject.Parse(filecontents)["Name"]) + "-" + filecontents.GetHashCode() + ".dyn";
            var tempFolder = Path.GetFullPath(Path.GetTempPath());
            // The trailing separator is added so the prefix check below cannot match a sibling
            // folder such as "Temp2" against "Temp".
            if (!tempFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                tempFolder += Path.DirectorySeparatorChar;
            }
            var path = Path.GetFullPath(Path.Combine(tempFolder, fileName));
            // Rejects names that lead outside the temp folder once resolved, such as ones
            // containing ".." or a rooted path.
            if (!path.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase))
            {
                LogMessage.Error("OpenJsonAsGraph : invalid graph name");
                return false;
            }
            // An existing file with the same name is reused, not rewritten, so the same content
            // within the same process opens the earlier copy.
            if (!File.Exists(path))
            {
                JObject jsonObject = JObject.Parse(filecontents);
                using (StreamWriter sw = File.CreateText(path))
                using (var jsonWriter = new JsonTextWriter(sw))
                {
                    jsonObject.WriteTo(jsonWriter);
                }
            }

            return DynamoModelDelegates.OpenGraph(this.dynamoViewModel, path);
        }
    }

    #endregion

    #region nodes back end

    /// <summary>
    /// Turns workspace nodes into the PlayerItemNode records that the player exchanges as JSON.
    /// </summary>
    internal class BasicNodesHandlers
    {

        /// <summary>
        /// Serializes the node to XML and joins the "id" attributes of its "instance" child
        /// elements with commas. For example, ids a and b give "a,b", and no ids gives null.
        /// </summary>
        public static String getSelectionNodeValue(NodeModel node)
        {
            XmlDocument doc = new XmlDocument();
            var selectedIdList = node.Serialize(doc, global::Dynamo.Graph.SaveContext.File).ChildNodes.Cast<XmlNode>()
                .Where(subNode => subNode.Name.Equals("instance") && subNode.Attributes != null &&
                                  subNode.Attributes["id"] != null)
                .Select(subNode => subNode.Attributes["id"].Value).ToList();

            return selectedIdList.Count == 0 ? null : string.Join(",", selectedIdList);
        }

        public static List<String> getDropdownNodeChoiceList(DSDropDownBase dropDownNode)
        {
            // Items "Wall" and "Floor" give ["0:Wall", "1:Floor"]. Since StringifyInputNodes takes
            // Value from this list, a dropdown's Value carries the index prefix.
            return dropDownNode.Items.Select((item, index) => $"{index}:{item.Name}")
                               .ToList();
        }

        public static Boolean isEmptyFileOrDir(FileSystemBrowser fsb)
        {
            return (fsb.Value.Length == 0 || fsb.Value.EndsWith(global::Dynamo.Wpf.Properties.Resources.BrowserNodeNoFileSelected));
        }

        // user friendly naming
        public static String StringifyInputNodes(HomeWorkspaceModel workspace, String nodeId = null)
        {
            if (workspace == null)
            {
                Logger.reportError("null workspace when stringifying inputs");
                return null;
            }

            // One record is built per qualifying node, in workspace order.
            List<PlayerItemNode> inputNodes = new List<PlayerItemNode>();
            foreach (NodeModel node in workspace.Nodes)
            {
                // handle 2 known builtin standard nodes we don't want to mark as input
                if (node is Watch)
                {
                    // Watch nodes still named "watch" are skipped. A renamed watch node is listed
                    // even though it was never marked as an input.
                    if (node.Name.Equals("watch", StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                else
                {

                    // ignore all non marked as inputs
                    if (!node.IsInputNode)
                    {
                        continue;
                    }

                    if (!node.IsSetAsInput)
                    {
                        continue;
                    }
                }

                if (nodeId != null)
                {
                    // With nodeId set, the loop breaks on the iteration after the matching node is
                    // added, so at most one record results.
                    if (inputNodes.Count > 0)
                        break;
                    if (!node.GUID.ToString().Equals(nodeId, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                PlayerItemNode newNode = new PlayerItemNode();
                newNode.Id = node.GUID.ToString();
                newNode.NickName = node.Name;
                // "Value" is the property name SetInputsToWorkspace later passes to
                // UpdateModelValueCommand.
                newNode.Name = "Value"; // always Value for now

                if (node is DoubleInput dnode)
                {
                    // Number inputs use type "edit", and an empty value flags ActionNeeded.
                    newNode.Type = "edit";
                    newNode.Value = dnode.Value;
                    if (String.IsNullOrEmpty(newNode.Value))
                    {
                        newNode.ActionNeeded = true;
                    }
                    inputNodes.Add(newNode);
                }
                else if (node is StringInput snode)
                {
                    newNode.Type = "string";
                    newNode.Value = snode.Value;
                    inputNodes.Add(newNode);
                }
                else if (node is BoolSelector bsnode)
                {
                    newNode.Type = "bool";
                    // bool.ToString gives "True" or "False".
                    newNode.Value = bsnode.Value.ToString();
                    inputNodes.Add(newNode);
                }
                else if (node is FileSystemBrowser fsbnode)
                {
                    // three cases : Filename/empty list (ActionNeeded) and full
                    newNode.Type = node is Filename ? "filename" : "directory";
                    if (isEmptyFileOrDir(fsbnode))
                    { 
                        // The value is cleared so the placeholder text is not sent as a path.
                        newNode.Value = "";
                        newNode.ActionNeeded = true;
                    }
                    else
                    {
                       newNode.Value = fsbnode.Value;
                    }

                    inputNodes.Add(newNode);
                }
                else if (handleSliderNode<Int32>(node, newNode, inputNodes) ||
                         handleSliderNode<Int64>(node, newNode, inputNodes) ||
                         handleSliderNode<Double>(node, newNode, inputNodes))
                {
                    // int32 int64 and double sliders
                }
                else if (SelectionBaseNodeHandler.Cast(node) is SelectionBaseNodeHandler selectionBaseNode)
                {
                    // Value holds the selected element ids from getSelectionNodeValue.
                    // ExtraInfoText holds the count as text; for example, three selected elements
                    // give "3".
                    newNode.Type = "selector";
                    newNode.InfoText = selectionBaseNode.Text;
                    newNode.Value = getSelectionNodeValue(node);
                    // no !isSetAsInput handling as it is not relevant for those nodes
                    int selectionCount = selectionBaseNode.Selection.Count();
                    if (selectionCount == 0)
                    {
                        newNode.ActionNeeded = true;
                    }

                    newNode.ExtraInfoText = selectionCount.ToString();
                    inputNodes.Add(newNode);
                }
                else if (node is DSDropDownBase dropdown)
                {
                    newNode.Type = "dropdown";
                    newNode.ChoiceList = getDropdownNodeChoiceList(dropdown);
                    // With SelectedIndex -1, Value stays null and ActionNeeded is set.
                    if (dropdown.SelectedIndex >= 0)
                    {
                        newNode.Value = newNode.ChoiceList[dropdown.SelectedIndex];
                    }
                    else
                    {
                        newNode.ActionNeeded = true;
                    }

                    inputNodes.Add(newNode);
                }
                else if (node is Watch watch)
                {
                    newNode.Type = "watch";
                    // Value is the JSON tree from WatchNodeHandler, or null when the watch has
                    // nothing cached.
                    newNode.Value = WatchNodeHandler.getWatchNodeValue(watch);
                    inputNodes.Add(newNode);
                }
                else
                {
                    // Other marked inputs are still listed, with no value, so the client sees
                    // every input.
                    newNode.Type = "unsupported";
                    inputNodes.Add(newNode);
                }
            }

            // With nodeId and no match, a single record with IsValid false is returned. Without
            // nodeId, the result is null rather than "[]".
            if (inputNodes.Count == 0)
            {
                if (nodeId != null)
                {
                    PlayerItemNode newNode = new PlayerItemNode();
                    newNode.Id = nodeId;
                    newNode.IsValid = false;
                    inputNodes.Add(newNode);
                }
                else
                {
                    return null;
                }
            }

            return JsonConvert.SerializeObject(inputNodes);
        }

        /// <summary>
        /// Matches only SliderBase&lt;T&gt; for exactly the given T, so the caller tries Int32,
        /// then Int64, then Double. On a match it fills the record, adds it to inputNodes itself
        /// and returns true.
        /// </summary>
        private static Boolean handleSliderNode<T>(NodeModel node, PlayerItemNode newNode,
                                                     List<PlayerItemNode> inputNodes) where T : IComparable<T>
        {
            if (!(node is SliderBase<T> snode))
                return false;
            newNode.Type = "slider";
            newNode.Value = snode.Value.ToString();
            newNode.Min = snode.Min.ToString();
            newNode.Max = snode.Max.ToString();
            newNode.Step = snode.Step.ToString();
            // Only the Int32 and Int64 variants set IsInt.
            newNode.IsInt = typeof(T) == typeof(Int32) || typeof(T) == typeof(Int64);
            inputNodes.Add(newNode);
            return true;
        }

    }

    /// <summary>
    /// Wraps a node whose type derives from the generic SelectionBase&lt;,&gt; with any type
    /// arguments. It reaches Text, Selection and Select by reflection on the node's runtime type.
    /// </summary>
    internal class SelectionBaseNodeHandler
    {
        private readonly NodeModel node;

        private SelectionBaseNodeHandler(NodeModel node)
        {
            this.node = node;
        }

        public static SelectionBaseNodeHandler Cast(NodeModel node)
        {
            // Returns null for any other node, so callers use Cast as a type test.
            if (IsSubclassOf(node.GetType(), typeof(SelectionBase<,>)))
                return new SelectionBaseNodeHandler(node);
            return null;
        }

        public String Text
        {
            get
            {
                return (node.GetType().GetProperty("Text").GetValue(node) as String);
            }
        }

        public IEnumerable<object> Selection
        {
            get
            {
                // The untyped IEnumerable is cast to objects, letting callers use LINQ Any and
                // Count without the element type.
                return (node.GetType().GetProperty("Selection").GetValue(node) as System.Collections.IEnumerable).Cast<object>();
            }
        }

        public void Select(object parameters)
        {
            node.GetType().GetMethod("Select", new[] { typeof(object) }).Invoke(node, new object[] { parameters });
        }

        /// <summary>
        /// Walks from toCheck up the base-type chain, comparing each type's generic definition with
        /// generic. For X : SelectionBase&lt;A,B&gt;, X does not match, its base
        /// SelectionBase&lt;A,B&gt; reduces to SelectionBase&lt;,&gt; and matches. The type itself
        /// is also checked.
        /// </summary>
        private static Boolean IsSubclassOf(System.Type toCheck, System.Type generic)
        {
            while (toCheck != null && toCheck != typeof(object))
            {
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == cur)
                {
                    return true;
                }
                toCheck = toCheck.BaseType;
            }
            return false;
        }
    }

    internal class WatchNodeHandler
    {
        /// <summary>
        /// Returns null when there is no cached value or the resulting tree is empty. Otherwise it
        /// returns the tree as JSON.
        /// </summary>
        public static String getWatchNodeValue(Watch node)
        {
            if (node == null)
            {
                Logger.reportError("null watch node when getting value");
                return null;
            }

            if (node.CachedValue == null)
            {
                return null;
            }
            WatchTreeItem itemTree = new WatchTreeItem();
            processWatchTree(itemTree, node.CachedValue);
            if (itemTree.IsEmpty())
            {
                return null;
            }

            return JsonConvert.SerializeObject(itemTree);
        }

        /// <summary>
        /// Each ArrayList becomes a "List" item with one child per element, built recursively. Any
        /// other object becomes Text = ToString() and Value = its Id property if present. For
        /// example, [1, 2] gives {Text:"List", Children:[{Text:"1",Value:""},{Text:"2",Value:""}]}.
        /// </summary>
        private static void processWatchTree(WatchTreeItem treeItem, Object realItem)
        {
            if (treeItem == null)
            {
                Logger.reportError("unexpected null tree item when processing watch tree");
                return;
            }

            // A null element becomes "???" with an empty value, keeping its slot in the parent
            // list.
            if (realItem == null)
            {
                // fail safe
                treeItem.Text = "???";
                treeItem.Value = "";
                return;
            }

            if (realItem is System.Collections.ArrayList list)
            {
                foreach (var newRealItem in list)
                {
                    WatchTreeItem newTreeItem = new WatchTreeItem();
                    if (treeItem.Children == null)
                    {
                        treeItem.Children = new List<WatchTreeItem>();
                    }
                    treeItem.Children.Add(newTreeItem);
                    
                    processWatchTree(newTreeItem, newRealItem);
                }

                // The list item's Value stays null, and Children stays null for an empty list.
                treeItem.Text = "List";
            }
            else
            {
                try
                {
                    treeItem.Text = realItem.ToString();
                    treeItem.Value = "";
                    var idProperty = realItem.GetType().GetProperty("Id");
                    if (idProperty != null)
                    {
                        // A null Id value throws here and is caught, turning the item into "???".
                        treeItem.Value = idProperty.GetValue(realItem).ToString();
                    }
                }
                catch
                {
                    treeItem.Text = "???";
                    treeItem.Value = "";
                    Logger.reportError("exception when converting to string for watch");
                }
            }
        }

        private class WatchTreeItem
        {
            public String Text { get; set; }
            public String Value { get; set; }
            public List<WatchTreeItem> Children { get; set; }
            
            /// <summary>
            /// An empty ArrayList still gets Text "List", so only a root that received no text,
            /// value or children counts as empty.
            /// </summary>
            public Boolean IsEmpty()
            {
                if (Children == null && String.IsNullOrEmpty(Text) && String.IsNullOrEmpty(Value))
                {
                    return true;
                }

                return false;
            }
        }
    }
    #endregion

}
