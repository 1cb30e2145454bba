/*
 * Connects the Dynamo UI with graph data sent over the socket. GetGraphJSON serializes the
 * workspace model and the current workspace view model into one JObject, with the view nested
 * under "View" and $type keys renamed to ConcreteType. setGraphRequestHandler takes an incoming
 * graph, asks for confirmation if its name differs from the open workspace, and offers to save
 * unsaved changes. It then writes the graph to a temporary .dyn file, opens it through Dynamo's
 * OpenCommand and calls SetGraph. Dialogs, view-model serialization and opening all go through the
 * Dynamo window's Dispatcher so they run on the UI thread.
 */
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using Dynamo.Wpf.ViewModels.Core.Converters;
using GenerativeDesign.Dynamo.ViewExtension.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    public partial class RefineryHostCallback
    {
        private readonly ViewLoadedParams ViewLoadedParams;
        private readonly DynamoViewModel DynamoViewModel;
        private readonly Window DynamoWindow;

        public RefineryHostCallback(ViewLoadedParams viewLoadedParams)
        {
            // The view model is taken from the window's DataContext rather than passed in
            // separately.
            DynamoViewModel = (DynamoViewModel)viewLoadedParams.DynamoWindow.DataContext;
            DynamoWindow = viewLoadedParams.DynamoWindow;
            ViewLoadedParams = viewLoadedParams;
        }

        public string GetGraphName()
        {
            // This reads the workspace name from ViewLoadedParams, whereas setGraphRequestHandler
            // compares against DynamoViewModel.CurrentSpace.Name.
            return ViewLoadedParams.CurrentWorkspaceModel.Name;
        }

        /// <summary>
        /// The result is built in two passes, the model with Dynamo's workspace converters and the
        /// view with view converters, and then merged into one object.
        /// </summary>
        public static JObject GetGraphJSON(WorkspaceModel graph, DynamoViewModel dynamoViewModel, Window dynamoWindow)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    // Marking errors as handled skips a member that fails to serialize, after
                    // logging it, instead of aborting the whole graph.
                    args.ErrorContext.Handled = true;
                    Console.WriteLine(args.ErrorContext.Error);
                },
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented,
                Culture = CultureInfo.InvariantCulture,
                Converters = new List<JsonConverter>
                {
                    new ConnectorConverter(null),
                    new WorkspaceWriteConverter(dynamoViewModel.EngineController),
                    new DummyNodeWriteConverter(),
                    new TypedParameterConverter(),
                    new NodeLibraryDependencyConverter(null)
                },
                ReferenceResolverProvider = () => new IdReferenceResolver()
            };

            // Passing false renames every "$type" in the text to "ConcreteType".
            var json = ReplaceTypeDeclarations(JsonConvert.SerializeObject(graph, settings), false);

            JsonSerializerSettings settingsView = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    args.ErrorContext.Handled = true;
                    Console.WriteLine(args.ErrorContext.Error);
                },
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented,
                Culture = CultureInfo.InvariantCulture,
                Converters = new List<JsonConverter>
                {
                    new WorkspaceViewWriteConverter(),
                    new AnnotationViewModelConverter()
                }
            };

            string jsonView = "{}";
            // Dispatcher.Invoke blocks until the view model has been serialized on the UI thread,
            // so jsonView is set before it is parsed below.
            dynamoWindow.Dispatcher.Invoke(new Action(() =>
            {
                jsonView = JsonConvert.SerializeObject(dynamoViewModel.CurrentSpaceViewModel, settingsView);
            }));

            JObject j = JObject.Parse(json);
            JToken jsonPmView = JToken.Parse(jsonView);
            // The view JSON is attached to the model JSON as its "View" property.
            j.Add("View", jsonPmView);

            // Clear frozen outputs on client side, the ids will not be same between the graphs.
            HashSet<string> frozenGuids = new HashSet<string>(graph.Nodes
                .Where(x => x.IsFrozen)
                .Select(x => x.GUID.ToString().Replace("-", String.Empty)));

            // The model JSON must contain an "Outputs" array for this loop.
            foreach (var output in j.GetValue("Outputs"))
            {
                var outputGuid = output["Id"].ToString();
                if (frozenGuids.Contains(outputGuid))
                {
                    // Outputs of frozen nodes are sent with type "unknown" and an empty initial
                    // value.
                    output["Type"] = "unknown";
                    output["InitialValue"] = "";
                }
            }

            return j;
        }

        /// <summary>
        /// This is called from the socket's message handler, so every UI step here goes through the
        /// Dispatcher.
        /// </summary>
        public void setGraphRequestHandler(string filecontents)
        {
            JObject dyn = JObject.Parse(filecontents);
            string incomingGraphName = (string)dyn["Name"];
            bool success = false;
            string dialogText = Resources.MessageBox_Message_GraphDoesNotMatch;
            WorkspaceModel workspace = DynamoViewModel.CurrentSpace;
            // A matching name counts as Yes without a dialog; any other name asks the user to
            // confirm.
            MessageBoxResult openGraphDialog = incomingGraphName == workspace.Name ? MessageBoxResult.Yes : MessageBoxResult.No;

            if (openGraphDialog != MessageBoxResult.Yes)
                DynamoWindow.Dispatcher.Invoke(new Action(() =>
                {
                    openGraphDialog = MessageBox.Show(DynamoWindow, dialogText, Resources.MessageBox_Caption_Warning, MessageBoxButton.YesNo, MessageBoxImage.Question);
                }));

            bool graphHasUnSavedChanges = workspace.HasUnsavedChanges;
            if (openGraphDialog == MessageBoxResult.Yes)
            {
                if (graphHasUnSavedChanges)
                {
                    DynamoWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        // success stays false unless this call returns true, and in that case
                        // nothing is opened or set.
                        success = DynamoViewModel.AskUserToSaveWorkspaceOrCancel(workspace, true);
                    }));

                    if (success)
                    {
                        OpenAndInitializeDynamoFile(filecontents, incomingGraphName);
                        SetGraph(filecontents);
                    }
                }
                else
                {
                    OpenAndInitializeDynamoFile(filecontents, incomingGraphName);
                    SetGraph(filecontents);
                }
            }
        }

        public void OpenAndInitializeDynamoFile(string filecontents, string incomingGraphName)
        {
            // GetFileName keeps only the last path segment, so a name "a/b" gives "b.dyn" in the
            // temp folder, and File.CreateText overwrites any existing file of that name.
            string toOpenFileName = System.IO.Path.GetFileName(incomingGraphName + ".dyn");
            string myTempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), toOpenFileName);

            // The JSON is parsed and written back, so the temp file holds a re-serialized copy of
            // the incoming text.
            var def = JObject.Parse(filecontents);

            using (StreamWriter file = File.CreateText(myTempFile))
            using (JsonTextWriter writer = new JsonTextWriter(file))
            {
                def.WriteTo(writer);
            }

            DynamoWindow.Dispatcher.Invoke(new Action(() =>
            {
                // OpenCommand receives the temp file path and runs on the UI thread.
                DynamoViewModel.OpenCommand.Execute(myTempFile);
            }));

            // If the start page is still showing after the open, it is switched off on the UI
            // thread.
            if (DynamoViewModel.ShowStartPage)
            {
                DynamoWindow.Dispatcher.Invoke(new Action(() =>
                {
                    DynamoViewModel.ShowStartPage = false;
                }));
            }
        }

        /// <summary>
        /// A plain text replacement over the whole string, not limited to keys. With fromServer
        /// false, "$type":"X" becomes "ConcreteType":"X", and true reverses it. Any string value
        /// containing either word is also changed.
        /// </summary>
        internal static string ReplaceTypeDeclarations(string json, bool fromServer = false)
        {
            // {PolyCurve} -> { PolyCurve } -> $type -> ConcreteType
            string wSpace = json;

            if (fromServer)
            {
                var regex = new System.Text.RegularExpressions.Regex("ConcreteType");
                wSpace = regex.Replace(wSpace, "$type");
            }
            else
            {
                var regex = new System.Text.RegularExpressions.Regex(@"\$type");
                wSpace = regex.Replace(wSpace, "ConcreteType");
            }

            return wSpace;
        }
    }
}
