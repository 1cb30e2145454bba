using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Utilities;
using GenerativeDesign.Dynamo.ViewExtension.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Net;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    public class RefineryDynamoHost
    {
        private readonly WebSocket ws;
        private readonly RefineryHostCallback hostCallback;
        /// <summary>
        /// Cleared by wsDisconnect and set again by OnOpen; the reconnect loop in OnClose runs only
        /// while it is true.
        /// </summary>
        private bool wsShouldReconnect = true;

        /// <summary>
        /// This default remains only when GetFreePort finds no free port in its range.
        /// </summary>
        public string Port { get; set; } = "4004";

        public RefineryDynamoHost(RefineryHostCallback hc)
        {
            var freePort = GetFreePort();
            if (freePort != null)
            {
                Port = freePort;
            }

            var url = "ws://localhost:" + Port + "/ws";
            ws = new WebSocket(url);

            hostCallback = hc;

            // Handlers are attached before any Connect, so the first successful open already sends
            // the Connected message.
            RegisterWebSocketEvents();
        }

        public void BindEvents()
        {
            ws.Connect();
        }

        public void UnbindEvents()
        {
            wsDisconnect();
        }

        private void wsDisconnect()
        {
            // The farewell message goes out before Close, while the socket can still carry it.
            ws.SendCommand("message", new Dictionary<string, object> { { "text", "[RefineryExtension] Disconecting.." } });
            ws.Close();
            wsShouldReconnect = false;
        }

        public void Teardown()
        {
            wsDisconnect();
        }

        public void RegisterWebSocketEvents()
        {
            // Only JSON parse errors are caught here, and they are written to the console.
            ws.OnMessage += (sender, e) =>
            {
                try
                {
                    // The expected shape is {"method":"set-graph","params":{"dyn":...}}, and the
                    // dyn value is passed on as a string of graph JSON.
                    var commandRecieved = JObject.Parse(e.Data);
                    if (commandRecieved["method"].ToString() == "set-graph")
                    {
                        string dynFile = commandRecieved["params"]["dyn"].ToString();
                        hostCallback.setGraphRequestHandler(dynFile);
                    }
                }
                catch (JsonReaderException ex)
                {
                    Console.Write(ex);
                }
            };

            ws.OnOpen += (sender, e) =>
            {
                // Re-arming here means any later close starts reconnect attempts again, even after
                // an earlier disconnect.
                wsShouldReconnect = true;
                ws.SendCommand("message", new Dictionary<string, object> { { "text", "[RefineryExtension] Connected" } });
            };

            ws.OnClose += (sender, e) =>
            {
                // The retries run on a background task so the close handler returns at once. Each
                // attempt first waits one second, and the loop stops once the socket is alive or
                // reconnects are disabled.
                Task.Run(() =>
                {
                    while (!ws.IsAlive && wsShouldReconnect)
                    {
                        Thread.Sleep(1000);
                        ws.Connect();
                    }
                });
            };
        }

        private static string GetFreePort()
        {
            var lowestRangePort = 4000;
            var rangeLimit = 5000;
            // This is a single snapshot of listening ports on this machine, and nothing here
            // reserves the chosen port.
            var usedPorts = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(p => p.Port).ToList();

            // The scan runs upward from 4000. If 4000 and 4001 have listeners, it returns "4002";
            // if all 1000 ports are busy, it returns null.
            for (var port = lowestRangePort; port < rangeLimit; port++)
            {
                if (!usedPorts.Contains(port))
                {
                    return port.ToString();
                }
            }

            return null;
        }
    }

    public static class WebsocketSharpExtension
    {
        /// <summary>
        /// Each value is converted with JToken.FromObject. For example, SendCommand("message",
        /// {text: "x"}) sends {"method":"message","params":{"text":"x"}} as one JSON text frame.
        /// </summary>
        public static void SendCommand(this WebSocket ws, string method, Dictionary<string, object> parameters)
        {
            JObject paramsJson = new JObject();

            foreach (var name in parameters.Keys)
            {
                paramsJson.Add(name, JToken.FromObject(parameters[name]));
            }

            string command = new JObject
            {
                { "method", method },
                { "params", paramsJson }
            }.ToString();

            ws.Send(command);
        }
    }
}
