/*
 * Runs queued player items one at a time against the Dynamo session. ExecuteNextPlayerItem marks
 * the head item Running and has the callbacks object open its file path or JSON contents. The
 * callbacks object reports the outcome through Completed, which the constructor points at
 * ExecutionEvent, so OnExecute sends the head item's result to the client, removes it and starts
 * the next. Each step holds a lock on PlayerItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dynamo.ViewModels;
using Dynamo.Models;
using DynamoPlayer;
using GenerativeDesign.Dynamo.ViewExtension;
using Newtonsoft.Json;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    internal class PlayerHostDynamo : PlayerHost
    {
        private readonly DynamoModel dynamoModel;
        private readonly DynamoServiceCallbacks callbacks;

        public Action<bool> ExecutionEvent { get; set; }

        public PlayerHostDynamo(PlayerServer server, DynamoModel model, DynamoServiceCallbacks callbacks) : base(server)
        {
            this.callbacks = callbacks;
            dynamoModel = model;
            // Completed receives the delegate as it is at this point, so handlers added to
            // ExecutionEvent later do not reach the callbacks object.
            ExecutionEvent += OnExecute;
            callbacks.Completed = ExecutionEvent;
        }


        public override void AddPlayerItem(PlayerItemDescriptor newItem)
        {
            base.AddPlayerItem(newItem);
            // Fires the completion path so that processing of the queue can begin from the new
            // item.
            ExecutionEvent(false);
        }

        public override bool CanSchedulePlayerItem(PlayerItemDescriptor newItem, ref string rejectionResult)
        {
            bool acceptable = true;
            if (newItem.Status != PlayerItemDescriptor.ProcessingStatus.Queued)
                acceptable = false;

            if (this.dynamoModel == null || this.dynamoModel.Scheduler == null || this.dynamoModel.Scheduler.HasPendingTasks == true)
                acceptable = false;

            // The text is set whether or not the item is accepted; it only has meaning when false
            // is returned.
            rejectionResult = "busy";
            return acceptable;
        }


        private void RemovePlayerItemInProgress(bool success)
        {
            lock (this.PlayerItems)
            {
                // Only a Running head item is reported and removed, so a Queued head item is left
                // in place.
                if (this.PlayerItems.Count > 0)
                {
                    var item = this.PlayerItems.First();
                    if (item.Status == PlayerItemDescriptor.ProcessingStatus.Running)
                    {
                        Dictionary<string, string> data = new Dictionary<string, string>();
                        data["id"] = item.Id;
                        data["path"] = item.Path;

                        PlayerItemExecutionResult executionResult = ComputePlayerItemExecutionResult(item, success);
                        data["result"] = executionResult.Result;
                        data["resultdetails"] = executionResult.ResultDetails;

                        var message = JsonConvert.SerializeObject(data);
                        this.PlayerServer.RespondToClient(message);

                        PlayerItems.RemoveAt(0);
                    }
                }
            }
        }

        private PlayerItemExecutionResult ComputePlayerItemExecutionResult(PlayerItemDescriptor item, bool success)
        {
            PlayerItemExecutionResult result = new PlayerItemExecutionResult();

            // A success of false maps to "errors" and true to "editcompleted"; ResultDetails is
            // never set here.
            result.Result = "errors";
            if (success == true)
                result.Result = "editcompleted";

            return result;
        }

        public void ExecuteNextPlayerItem()
        {
            lock (this.PlayerItems)
            {
                if (this.PlayerItems.Count > 0)
                {
                    var item = this.PlayerItems.First();

                    // A head item that is already Running is not started a second time.
                    if (item.Status != PlayerItemDescriptor.ProcessingStatus.Queued)
                        return;

                    item.Status = PlayerItemDescriptor.ProcessingStatus.Running;

                    if (string.IsNullOrEmpty(item.Path) == false)
                    {
                        // The callback completes on this thread and re-enters the PlayerItems lock
                        // through OnExecute, which C# lock allows. If both Path and FileContents
                        // are empty, the item stays Running and no completion is reported.
                        callbacks.OpenStudyTypeFile(item.Path);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(item.FileContents) == false)
                        {
                            callbacks.OpenJsonAsGraph(item.FileContents);
                        }
                    }
                }
            }
        }

        private void OnExecute(bool success)
        {
            RemovePlayerItemInProgress(success);
            ExecuteNextPlayerItem();
        }
    }
}
