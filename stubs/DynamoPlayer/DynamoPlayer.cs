// Stand-in for Dynamo Player's library (namespace DynamoPlayer), written from what the Generative
// Design extension calls; not the Player's own code. The player server is a real websocket server on a
// free 127.0.0.1 port; the Player's own execution of requests is not rebuilt: its hosts keep what they are given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dynamo.Models;
using Dynamo.ViewModels;
using Newtonsoft.Json;
using vtortola.WebSockets;
using vtortola.WebSockets.Rfc6455;

namespace DynamoPlayer
{
    public static class Logger
    {
        public static void reportError(string message) => Console.Error.WriteLine(message);
    }

    public static class DynamoPlayerLogger
    {
        public static PlayerHost Host { get; private set; }
        public static void Initialize(PlayerHost host) => Host = host;
    }

    public class DynamoPlayerLogger<T> { }

    /// <summary>A request of the Player's client.</summary>
    public class PlayerItemDescriptor
    {
        public enum ProcessingStatus { Queued, Running, Play, Playing, Open, Opening, SaveInfo, SavingInfo, CleanupPackages, CleaningUpPackages }

        public string Id { get; set; }
        public string Path { get; set; }
        public ProcessingStatus Status { get; set; }
        public string NodeDetails { get; set; }
        public string FileContents { get; set; }
        public bool IncludeGraphInResult { get; set; }
        public bool IgnoreInputs { get; set; }
    }

    /// <summary>A graph node as the Player's client sees it.</summary>
    public class PlayerItemNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string Min { get; set; }
        public string Max { get; set; }
        public string Step { get; set; }
        public bool IsInt { get; set; }
        public string InfoText { get; set; }
        public string ExtraInfoText { get; set; }
        public List<string> ChoiceList { get; set; }
        public bool ActionNeeded { get; set; }
        public bool IsValid { get; set; } = true;
    }

    public class PlayerItemExecutionResult
    {
        public string Result { get; set; }
        public string ResultDetails { get; set; }
        public string ResultGraph { get; set; }
    }

    public abstract class PlayerHost
    {
        protected PlayerHost(PlayerServer server) => PlayerServer = server;

        public PlayerServer PlayerServer { get; internal set; }
        public List<PlayerItemDescriptor> PlayerItems { get; } = new List<PlayerItemDescriptor>();
        public PlayerAppProcess AppProcess { get; set; }

        public virtual void AddPlayerItem(PlayerItemDescriptor newItem)
        {
            lock (PlayerItems)
                PlayerItems.Add(newItem);
        }

        public virtual bool CanSchedulePlayerItem(PlayerItemDescriptor newItem, ref string rejectionResult) => true;
    }

    public class PlayerHostDynamo : PlayerHost
    {
        public PlayerHostDynamo(PlayerServer server) : base(server) { }
    }

    /// <summary>The Player's own Dynamo host: it keeps the requests it is given.</summary>
    public class PlayerHostDynamoDefault : PlayerHostDynamo
    {
        public PlayerHostDynamoDefault(DynamoModel dynamoModel, DynamoPlayerLogger<PlayerHostDynamoDefault> logger) : base(null)
            => DynamoModel = dynamoModel;

        public DynamoModel DynamoModel { get; }
        public DynamoViewModel DynamoViewModel { get; set; }
        public Dispatcher ExecutionThread { get; set; }
    }

    public class DynamoModelWorkflows
    {
        public DynamoModelWorkflows(PlayerHostDynamoDefault host, DynamoPlayerLogger<DynamoModelWorkflows> logger) => Host = host;
        public PlayerHostDynamoDefault Host { get; }
    }

    public class DynamoControllerImplementation
    {
        public DynamoControllerImplementation(PlayerHostDynamoDefault host, DynamoModelWorkflows workflows, DynamoPlayerLogger<DynamoControllerImplementation> logger)
        {
            Host = host;
            Workflows = workflows;
        }

        public PlayerHostDynamoDefault Host { get; }
        public DynamoModelWorkflows Workflows { get; }
    }

    public class DynamoController
    {
        public DynamoController(DynamoControllerImplementation implementation) => Implementation = implementation;
        public DynamoControllerImplementation Implementation { get; }
    }

    /// <summary>
    /// The websocket server the Player's client talks to: each text message is a PlayerItemDescriptor
    /// handed to the host; one server is kept per owner.
    /// </summary>
    public class PlayerServer
    {
        public enum Owner { Visualizer, Extension }

        private static readonly Dictionary<Owner, PlayerServer> Servers = new Dictionary<Owner, PlayerServer>();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private WebSocketListener listener;
        private WebSocket _client;
        private Owner owner;

        public PlayerServer(PlayerHost playerHost, DynamoPlayerLogger<PlayerServer> logger, DynamoController controller)
        {
            PlayerHost = playerHost;
            playerHost.PlayerServer = this;
        }

        public PlayerHost PlayerHost { get; }
        public int Port { get; private set; }

        public void Start(Owner serverOwner)
        {
            owner = serverOwner;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var options = new WebSocketListenerOptions();
            options.Standards.RegisterRfc6455();
            listener = new WebSocketListener(new IPEndPoint(IPAddress.Loopback, Port), options);
            listener.StartAsync().Wait();
            Task.Run(AcceptClients);
        }

        private async Task AcceptClients()
        {
            while (!cancellation.IsCancellationRequested)
            {
                var client = await listener.AcceptWebSocketAsync(cancellation.Token).ConfigureAwait(false);
                if (client == null)
                    continue;
                _client = client;
                _ = Task.Run(() => ReadRequests(client));
            }
        }

        private async Task ReadRequests(WebSocket client)
        {
            while (client.IsConnected && !cancellation.IsCancellationRequested)
            {
                var message = await client.ReadStringAsync(cancellation.Token).ConfigureAwait(false);
                if (message == null)
                    break;
                var item = JsonConvert.DeserializeObject<PlayerItemDescriptor>(message);
                string rejection = "";
                if (PlayerHost.CanSchedulePlayerItem(item, ref rejection))
                    PlayerHost.AddPlayerItem(item);
                else
                    RespondToClient(JsonConvert.SerializeObject(new Dictionary<string, string> { ["id"] = item.Id, ["path"] = item.Path, ["result"] = rejection }));
            }
        }

        public void RespondToClient(string message)
        {
            var client = _client;
            if (client != null && client.IsConnected)
                client.WriteStringAsync(message, CancellationToken.None).Wait();
        }

        public static void Store(PlayerServer server)
        {
            lock (Servers)
                Servers[server.owner] = server;
        }

        public static PlayerServer GetExistingServer(Owner serverOwner)
        {
            lock (Servers)
                return Servers.TryGetValue(serverOwner, out var server) ? server : null;
        }

        public static void Dismiss(PlayerServer server)
        {
            lock (Servers)
            {
                if (GetExistingServer(server.owner) == server)
                    Servers.Remove(server.owner);
            }
            server.cancellation.Cancel();
            server.listener?.Dispose();
        }
    }

    /// <summary>Starts, tracks and ends the Player's client process.</summary>
    public abstract class PlayerAppProcess
    {
        public enum AppState { Closed, Starting, Running }

        private Process process;

        public AppState State { get; private set; } = AppState.Closed;

        protected abstract string AppProcessName();

        protected abstract bool MultipleInstancesAllowed();

        /// <summary>False when only one instance is allowed and one already runs with this argument.</summary>
        public bool TestForMultipleInstancesRestriction(string argument)
        {
            if (MultipleInstancesAllowed())
                return true;
            return !Process.GetProcessesByName(AppProcessName()).Any(p => CommandLine(p).Contains(argument));
        }

        private static string CommandLine(Process p)
        {
            var path = $"/proc/{p.Id}/cmdline";
            return File.Exists(path) ? File.ReadAllText(path).Replace('\0', ' ') : "";
        }

        protected void StartApp() => State = AppState.Starting;

        protected void StartNewProcess(string path, string arguments)
        {
            process = new Process { StartInfo = new ProcessStartInfo(path, arguments) { UseShellExecute = false }, EnableRaisingEvents = true };
            process.Exited += (s, e) => State = AppState.Closed;
            process.Start();
            State = AppState.Running;
        }

        public void Terminate()
        {
            if (process != null && !process.HasExited)
                process.Kill();
            State = AppState.Closed;
        }
    }
}
