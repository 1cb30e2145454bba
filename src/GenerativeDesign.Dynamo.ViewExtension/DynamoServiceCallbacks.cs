using GenerativeDesign.Dynamo.ViewExtension.Properties;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    /// <summary>
    /// Defines callback functions for opening a Dynamo file or opening a Json Graph.
    /// </summary>
    public class DynamoServiceCallbacks
    {
        /// <summary>
        /// Taken from the window's DataContext in the constructor; the cast throws there if that
        /// context is not a DynamoViewModel.
        /// </summary>
        private readonly DynamoViewModel DynamoViewModel;
        private readonly Window DynamoWindow;

        /// <summary>
        /// Invoked once per open request with whether the open ran; false when the user declined,
        /// cancelled the save prompt or the file was missing.
        /// </summary>
        public Action<bool> Completed { get; set; }

        /// <summary>
        /// Constructs class based on Dynamo's WPF interface - namely the ViewLoadedParams object.
        /// </summary>
        /// <param name="viewLoadedParams">Dynamo's MainWindow object as a ViewLoadedParams instance.</param>
        public DynamoServiceCallbacks(ViewLoadedParams viewLoadedParams)
        {
            this.DynamoViewModel = (DynamoViewModel)viewLoadedParams.DynamoWindow.DataContext;
            this.DynamoWindow = viewLoadedParams.DynamoWindow;
        }

        /// <summary>
        /// Opens a DataPointGraph Json to Dynamo as currently opened workspace graph. 
        /// </summary>
        /// <param name="filecontents">JSON contents of the graph.</param>
        public void OpenJsonAsGraph(string filecontents)
        {
            JObject fileContentsAsJson = JObject.Parse(filecontents);
            string incomingGraphName = (string)fileContentsAsJson["Name"];

            string dialogText = Resources.MessageBox_Message_GraphDoesNotMatch;
            // A matching name skips the dialog. The comparison is ordinal and case-sensitive, and
            // a missing "Name" in the JSON counts as a match only when the current space's name is
            // also null.
            MessageBoxResult openGraphDialog = incomingGraphName == DynamoViewModel.CurrentSpace.Name ? MessageBoxResult.Yes : MessageBoxResult.No;
            bool actionTaken = false;

            // ask the user if they want to open a Dynamo graph that does not match the current one
            if (openGraphDialog != MessageBoxResult.Yes)
                DynamoWindow.Dispatcher.Invoke(new Action(() =>
                {
                    // MessageBox needs the UI thread. Invoke is synchronous, so the captured
                    // result is set before the next check reads it.
                    openGraphDialog = MessageBox.Show(DynamoWindow, dialogText, Resources.MessageBox_Caption_Warning, MessageBoxButton.YesNo, MessageBoxImage.Question);
                }));

            // if the user wants to open graph, ask him to save current workspace
            if (openGraphDialog == MessageBoxResult.Yes)
            {
                Func<bool> action = () =>
                {
                    OpenAndInitializeDynamoFile(filecontents, incomingGraphName);
                    return true;
                };

                // The incoming JSON only replaces the workspace after the unsaved-changes prompt
                // has been handled.
                actionTaken = HandleExistingDocumentAndPerformAction(action);
            }

            if (Completed != null)
                Completed(actionTaken);
        }

        /// <summary>
        /// Creates a viable path based on incoming graph name, and it initializes an front-end call to open 
        /// the incoming Json within the graph.
        /// </summary>
        /// <param name="filecontents">JSON file contents.</param>
        /// <param name="incomingGraphName">Name of the graph being loaded.</param>
        private void OpenAndInitializeDynamoFile(string filecontents, string incomingGraphName)
        {
            // create and save to a temp folder the json as a dyn graph with same number of nodes, for Dynamo to open
            string incomingGraphNameAsDynFile = Path.GetFileName(incomingGraphName + ".dyn");
            // GetFileName keeps only the last segment of the graph name, so the file always lands
            // directly in the temp folder: "a/b" gives "b.dyn". CreateText overwrites an earlier
            // file with the same name.
            string myTempFile = Path.Combine(Path.GetTempPath(), incomingGraphNameAsDynFile);

            JObject graphJson = JObject.Parse(filecontents);

            // The writers are disposed before OpenCommand runs, so Dynamo reads a flushed, closed
            // file.
            using (StreamWriter file = File.CreateText(myTempFile))
            using (JsonTextWriter writer = new JsonTextWriter(file))
            {
                graphJson.WriteTo(writer);
            }

            DynamoWindow.Dispatcher.Invoke(new Action(() =>
            {
                DynamoViewModel.OpenCommand.Execute(myTempFile);
            }));
        }

        /// <summary>
        /// Opens the Dynamo graph at the given path, after handling unsaved changes of the current workspace.
        /// </summary>
        /// <param name="filePath">Filepath of the Dynamo graph to open.</param>
        public bool OpenStudyTypeFile(string filePath)
        {
            Func<bool> action = () =>
            {
                // A missing file yields false, but only after the user has already answered any
                // save prompt.
                if (!File.Exists(filePath))
                    return false;

                DynamoViewModel.OpenCommand.Execute(filePath);
                return true;
            };
            
            bool actionTaken = HandleExistingDocumentAndPerformAction(action);

            if (Completed != null)
                Completed(actionTaken);

            return actionTaken;
        }

        /// <summary>
        /// Checks for unsaved changes on an incoming Graph file operation, and asks the user if he wants to save the changes. 
        /// Returns true if action has taken place, false if not. 
        /// </summary>
        /// <param name="action">Method being performed</param>
        private bool HandleExistingDocumentAndPerformAction(Func<bool> action)
        {
            // handle swtiching of workspaces, ask the user before switching if they want to save
            WorkspaceModel workspace = DynamoViewModel.CurrentSpace;
            // No prompt when nothing is unsaved; the action then runs straight away.
            bool hasUnsavedChanges = workspace.HasUnsavedChanges;

            bool shouldSaveCurrentWorkspace = false;
            bool actionTaken = false;
            if (hasUnsavedChanges)
            {
                DynamoWindow.Dispatcher.Invoke(new Action(() =>
                {
                    shouldSaveCurrentWorkspace =
                    DynamoViewModel.AskUserToSaveWorkspaceOrCancel(workspace, true);
                }));

                // A cancelled prompt returns false and the action never runs. Invoke<bool> runs
                // the action on the UI thread and returns its result.
                if (shouldSaveCurrentWorkspace)
                    actionTaken = DynamoWindow.Dispatcher.Invoke(action);
            }
            else
                actionTaken = DynamoWindow.Dispatcher.Invoke(action);

            return actionTaken;
        }

    }
}
