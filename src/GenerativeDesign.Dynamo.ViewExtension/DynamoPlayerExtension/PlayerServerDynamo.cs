/*
 * Runs player requests queued on the PlayerHost base one at a time on Dynamo's UI dispatcher and
 * reports each result to the connected client. ExecuteNextPlayerItem starts the first queued item
 * by moving it from a request status (Play, Open, SaveInfo, CleanupPackages) to an in-progress
 * status. On a later pass, RemovePlayerItemInProgress answers that item and removes it. OnExecute
 * runs these two in order and is re-posted after each pass, so polling continues while items
 * remain and stops once the queue is empty. Both steps lock PlayerItems and act only on its first
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dynamo.Models;
using Dynamo.Wpf.Extensions;
using Dynamo.Wpf;
using Dynamo.ViewModels;
using Newtonsoft.Json;
using vtortola.WebSockets;
using Dynamo.Graph.Workspaces;
using DynamoPlayer;

namespace GenerativeDesign.Dynamo.ViewExtension.DynamoPlayerExtension
{
    class PlayerHostDynamo : PlayerHost
    {
        private readonly DynamoModel dynamoModel;
        private readonly System.Windows.Window dynamoWindow;
        private readonly DynamoModelWorkflows workflows;

        /// <summary>
        /// Built once, so the same OnExecute delegate is posted on every pass.
        /// </summary>
        private readonly Action executionEvent;

        /// <summary>
        /// Set when an Open item starts and read when its result is reported on a later pass.
        /// </summary>
        private bool itemOpened;

        public PlayerHostDynamo( PlayerServer server, DynamoModel model, System.Windows.Window window, DynamoModelWorkflows workflows) : base(server)
        {

            this.workflows = workflows;
            this.dynamoModel = model;
            this.dynamoWindow = window;

            this.executionEvent += OnExecute;
        }

        public override void AddPlayerItem(PlayerItemDescriptor newItem)
        {
            // The base call queues the item. The post then starts the OnExecute loop on the
            // window's dispatcher thread, where the Dynamo calls happen.
            base.AddPlayerItem( newItem);

            // do not post new messages to main thread until the first one has been processed to avoid overloads
            dynamoWindow.Dispatcher.BeginInvoke(this.executionEvent);
        }

        /// <summary>
        /// Accepts only the four request statuses, and only when the model exists and its scheduler
        /// has no pending tasks.
        /// </summary>
        public override bool CanSchedulePlayerItem(PlayerItemDescriptor newItem, ref string rejectionResult)
        {
            bool canSchedule = true;

            if (newItem.Status != PlayerItemDescriptor.ProcessingStatus.Play &&
                newItem.Status != PlayerItemDescriptor.ProcessingStatus.SaveInfo &&
                newItem.Status != PlayerItemDescriptor.ProcessingStatus.Open &&
                newItem.Status != PlayerItemDescriptor.ProcessingStatus.CleanupPackages)
            {
                canSchedule = false;
            }

            if (this.dynamoModel == null ||
                this.dynamoModel.Scheduler == null ||
                this.dynamoModel.Scheduler.HasPendingTasks)
            {
                canSchedule = false;
            }

            // Set to "busy" in every case, including when scheduling is allowed or the status is
            // unsupported.
            rejectionResult = "busy";

            return canSchedule;
        }

        // remove top pending action from list
        private void RemovePlayerItemInProgress()
        {
            lock (this.PlayerItems)
            {
                if (this.PlayerItems.Count == 0)
                {
                    return;
                }

                var item = this.PlayerItems.First();
                // Only an item that has already been started is answered. For example, a Play item
                // is skipped on the first pass and set to Playing by ExecuteNextPlayerItem, then
                // reported and removed on the next pass.
                if (item.Status != PlayerItemDescriptor.ProcessingStatus.Playing &&
                    item.Status != PlayerItemDescriptor.ProcessingStatus.CleaningUpPackages &&
                    item.Status != PlayerItemDescriptor.ProcessingStatus.Opening &&
                    item.Status != PlayerItemDescriptor.ProcessingStatus.SavingInfo)
                {
                    return;
                }
                
                // wait for a chance to connect if the connection was just broken
                if (!CheckConnection())
                {
                    // in case the connection has been broken, just ignore the result
                    // and keep waiting for a valid status: ExecuteNextPlayerItem posts the next check
                    return;
                }

                // The reply carries id, path, result, resultdetails and resultgraph.
                Dictionary<string, string> data = new Dictionary<string, string>();
                data["id"] = item.Id;
                data["path"] = item.Path;

                var result = ComputePlayerItemExecutionResult(item);
                data["result"] = result.Result;
                data["resultdetails"] = result.ResultDetails;
                data["resultgraph"] = result.ResultGraph;

                string json = JsonConvert.SerializeObject(data);
                this.PlayerServer.RespondToClient(json);

                // Removal happens only after responding, so an item whose connection check failed
                // stays first and is retried.
                PlayerItems.RemoveAt(0);
            }
        }

        /// <summary>
        /// The graph JSON is attached for any status when requested. A failed export leaves
        /// ResultGraph unset.
        /// </summary>
        private PlayerItemExecutionResult ComputePlayerItemExecutionResult(PlayerItemDescriptor item)
        {
            var result = new PlayerItemExecutionResult();

            if (item.IncludeGraphInResult)
            {
                string resultGraph = "";
                if (DynamoModelDelegates.GetGraphFromWorkspace(
                    this.dynamoModel.CurrentWorkspace as HomeWorkspaceModel,
                    out resultGraph))
                {
                    result.ResultGraph = resultGraph;
                }
            }

            switch (item.Status)
            {
                case PlayerItemDescriptor.ProcessingStatus.Playing:
                    string inputs;
                    // Inputs are read even when the run went badly, and the Boolean result is
                    // ignored.
                    this.workflows.GetInputsFromGraph(item.Path, out inputs);
                    result.ResultDetails = inputs;
                    GraphStatus graphStatus;
                    // Only an Ok status gives "success". Warnings, InputsNeeded or a failed check
                    // all give "errors".
                    if (workflows.ComputeGraphStatus(item.Path, item.IgnoreInputs, out graphStatus))
                    {
                        if (graphStatus == GraphStatus.Ok)
                        {
                            result.Result = "success";
                            break;
                        }
                    }

                    result.Result = "errors";
                    break;
                case PlayerItemDescriptor.ProcessingStatus.Opening:
                    result.Result = itemOpened ? "editcompleted" : "errors";
                    break;
                case PlayerItemDescriptor.ProcessingStatus.SavingInfo:
                    string resultingInputs;
                    this.workflows.GetInputsFromGraph(item.Path, out resultingInputs);
                    result.ResultDetails = resultingInputs;
                    result.Result = "nodeinfocompleted";
                    break;
                case PlayerItemDescriptor.ProcessingStatus.CleaningUpPackages:
                    result.Result = "cleanok";
                    break;
                default:
                    result.Result = "errors";
                    break;
            }

            return result;
        }
            
        // act based on the state of the first task
        public void ExecuteNextPlayerItem()
        {
            lock (this.PlayerItems)
            {
                if (this.PlayerItems.Count == 0)
                {
                    return;
                }

                var item = this.PlayerItems.First();

                // NodeDetails is re-parsed on every pass while the item is first, with ChoiceList
                // cleared. A parse failure is logged and NodeDetails is kept as it was.
                if (!String.IsNullOrEmpty(item.NodeDetails))
                {
                    try
                    {
                        List<PlayerItemNode> inputNodes = JsonConvert.DeserializeObject<List<PlayerItemNode>>(item.NodeDetails);
                        inputNodes.ForEach(inputNode => inputNode.ChoiceList = null);
                        item.NodeDetails = JsonConvert.SerializeObject(inputNodes);
                    }
                    catch (Exception ex)
                    {
                        global::Dynamo.Logging.LogMessage.Error("Exception parsing NodeDetails: " + ex.Message);
                    }
                }

                switch (item.Status)
                {
                    case PlayerItemDescriptor.ProcessingStatus.Play:
                        item.Status = PlayerItemDescriptor.ProcessingStatus.Playing;
                        // RunGraph's result is ignored. The outcome is judged when the Playing
                        // item is reported.
                        this.workflows.RunGraph(item.Path, item.NodeDetails);
                        break;
                    case PlayerItemDescriptor.ProcessingStatus.Open:
                        {
                            item.Status = PlayerItemDescriptor.ProcessingStatus.Opening;
                            itemOpened = false;
                            // Path is preferred over FileContents. If both are empty, itemOpened
                            // stays false and the report is "errors".
                            if (!String.IsNullOrEmpty(item.Path))
                            {
                                itemOpened = this.workflows.OpenGraph(item.Path);
                            }
                            else if (!String.IsNullOrEmpty(item.FileContents))
                            {
                                itemOpened = this.workflows.OpenJsonAsGraph(item.FileContents);
                            }
                        }
                        break;
                    case PlayerItemDescriptor.ProcessingStatus.SaveInfo:
                        item.Status = PlayerItemDescriptor.ProcessingStatus.SavingInfo;
                        this.workflows.SetInputsToGraph(item.Path, item.NodeDetails);
                        break;
                    case PlayerItemDescriptor.ProcessingStatus.CleanupPackages:
                        {
                            item.Status = PlayerItemDescriptor.ProcessingStatus.CleaningUpPackages;
                        }
                        break;
                    // In-progress statuses are left unchanged, so the item waits for
                    // RemovePlayerItemInProgress.
                    case PlayerItemDescriptor.ProcessingStatus.Playing:
                        break;
                    case PlayerItemDescriptor.ProcessingStatus.Opening:
                        break;
                    default:
                        break;
                }

                // post new messages to main thread until the first one has been processed to avoid overloads
                dynamoWindow.Dispatcher.BeginInvoke(this.executionEvent);
            }
        }

        // true if connected
        private bool CheckConnection()
        {
            // The socket is read from the server's non-public "_client" field by reflection. A
            // missing field or null socket throws and yields false, which means not connected.
            try
            {
                // we use web socket connection status to check for missed events
                // and send back the error status if previous execution failed
                var field = this.PlayerServer.GetType().GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance);
                WebSocket webSocket = field.GetValue(this.PlayerServer) as WebSocket;
                return webSocket.IsConnected;
            }
            catch
            {
                return false;
            }

        }

        private void OnExecute()
        {
            // post and handle execution result event
            RemovePlayerItemInProgress();

            // post a new task if any
            ExecuteNextPlayerItem();
        }
    }

}
