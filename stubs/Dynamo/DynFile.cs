// Stand-in for Dynamo's .dyn/.dyf file reading and writing (DynamoCore): the JSON subset the
// Generative Design extension relies on, and the JSON converters it hands to Json.NET; not Dynamo's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamo.Core;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Dynamo.Graph.Workspaces
{
    internal static class DynFile
    {
        public static WorkspaceModel Open(string path, CustomNodeManager customNodeManager)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var id = Guid.TryParse((string)json["Uuid"], out var uuid) ? uuid : Guid.NewGuid();
            WorkspaceModel ws;
            if (json.Value<bool?>("IsCustomNode") == true)
            {
                var custom = new CustomNodeWorkspaceModel { CustomNodeId = id };
                custom.Definition = new CustomNodeDefinition(id, (string)json["Name"], custom);
                ws = custom;
            }
            else
            {
                ws = new HomeWorkspaceModel { Thumbnail = (string)json["Thumbnail"] };
            }
            ws.Guid = id;
            ws.Name = (string)json["Name"];
            ws.Description = (string)json["Description"];
            ws.FileName = Path.GetFullPath(path);

            var views = (json["View"]?["NodeViews"] ?? new JArray()).ToDictionary(v => Guid.Parse((string)v["Id"]));
            var ports = new Dictionary<Guid, PortModel>();
            foreach (JObject n in json["Nodes"] ?? new JArray())
            {
                var nodeId = Guid.Parse((string)n["Id"]);
                views.TryGetValue(nodeId, out var view);
                var node = CreateNode(n, (string)view?["Name"], customNodeManager);
                node.GUID = nodeId;
                AddPorts(n["Inputs"], node, PortType.Input, node.InPorts, ports);
                AddPorts(n["Outputs"], node, PortType.Output, node.OutPorts, ports);
                if (view != null)
                {
                    node.Name = (string)view["Name"];
                    node.IsSetAsInput = view.Value<bool?>("IsSetAsInput") ?? false;
                    node.IsSetAsOutput = view.Value<bool?>("IsSetAsOutput") ?? false;
                }
                ws.AddLoadedNode(node);
            }
            foreach (var c in json["Connectors"] ?? new JArray())
            {
                if (ports.TryGetValue(Guid.Parse((string)c["Start"]), out var start) && ports.TryGetValue(Guid.Parse((string)c["End"]), out var end))
                    ws.AddConnector(new ConnectorModel(start, end, Guid.TryParse((string)c["Id"], out var cid) ? cid : Guid.NewGuid()));
            }
            foreach (var item in json["ExtensionWorkspaceData"] ?? new JArray())
                ws.ExtensionData[(string)item["ExtensionGuid"]] = item["Data"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            ws.LinterId = (string)json["Linting"]?["activeLinterId"];
            return ws;
        }

        private static NodeModel CreateNode(JObject json, string name, CustomNodeManager customNodeManager)
        {
            var typeName = ((string)json["ConcreteType"])?.Split(',')[0].Trim() ?? "";
            if (typeName == typeof(Function).FullName)
            {
                var definition = customNodeManager.ResolveDefinition(Guid.Parse((string)json["FunctionSignature"]), name);
                return new Function { Definition = definition, State = definition.Workspace == null ? ElementState.Error : ElementState.Active };
            }
            // Node types are looked up only in this stub's assembly, so any node class not defined
            // here loads as a DummyNode that keeps its JSON. Dynamo instead resolves node types
            // from the libraries it has loaded.
            var type = typeof(DynFile).Assembly.GetType(typeName);
            if (type == null || type.IsAbstract || !typeof(NodeModel).IsAssignableFrom(type))
                return new DummyNode { OriginalNodeContent = json };
            var node = (NodeModel)Activator.CreateInstance(type);
            node.ReadJson(json);
            return node;
        }

        private static void AddPorts(JToken ports, NodeModel node, PortType portType, List<PortModel> list, Dictionary<Guid, PortModel> all)
        {
            foreach (var p in ports ?? new JArray())
            {
                var port = new PortModel(node, portType, list.Count, Guid.Parse((string)p["Id"]));
                list.Add(port);
                all[port.GUID] = port;
            }
        }

        public static JObject ToJson(WorkspaceModel ws)
        {
            var json = new JObject
            {
                ["Uuid"] = ws.Guid.ToString(),
                ["IsCustomNode"] = ws is CustomNodeWorkspaceModel,
                ["Name"] = ws.Name,
                ["Description"] = ws.Description,
                ["Inputs"] = new JArray(ws.Nodes.Where(n => n.IsSetAsInput).Select(PlayerNodeJson)),
                ["Outputs"] = new JArray(ws.Nodes.Where(n => n.IsSetAsOutput).Select(PlayerNodeJson)),
                ["Nodes"] = new JArray(ws.Nodes.Select(NodeJson)),
                ["Connectors"] = new JArray(ws.Connectors.Select(ConnectorJson)),
                ["Bindings"] = new JArray(),
            };
            if (ws is HomeWorkspaceModel home && home.Thumbnail != null)
                json["Thumbnail"] = home.Thumbnail;
            json["View"] = new JObject
            {
                ["NodeViews"] = new JArray(ws.Nodes.Select(n => new JObject
                {
                    ["Id"] = n.GUID.ToString(), ["Name"] = n.Name, ["IsSetAsInput"] = n.IsSetAsInput, ["IsSetAsOutput"] = n.IsSetAsOutput
                }))
            };
            return json;
        }

        private static JObject PlayerNodeJson(NodeModel node) => new JObject
        {
            ["Id"] = node.GUID.ToString(), ["Name"] = node.Name, ["Type"] = node.OutputData.Type.ToString(),
            ["Value"] = node.CachedValue == null ? null : JToken.FromObject(node.CachedValue)
        };

        internal static JObject NodeJson(NodeModel node)
        {
            if (node is DummyNode dummy)
                return dummy.OriginalNodeContent;
            var type = node.GetType();
            var json = new JObject
            {
                ["ConcreteType"] = type.FullName + ", " + type.Assembly.GetName().Name,
                ["Id"] = node.GUID.ToString(),
                ["Inputs"] = new JArray(node.InPorts.Select(p => new JObject { ["Id"] = p.GUID.ToString() })),
                ["Outputs"] = new JArray(node.OutPorts.Select(p => new JObject { ["Id"] = p.GUID.ToString() })),
            };
            node.WriteJson(json);
            return json;
        }

        internal static JObject ConnectorJson(ConnectorModel c) => new JObject
        {
            ["Start"] = c.Start.GUID.ToString(), ["End"] = c.End.GUID.ToString(), ["Id"] = c.GUID.ToString()
        };
    }

    /// <summary>A converter that writes one kind of object as the .dyn file does; it reads nothing.</summary>
    public abstract class WriteConverter<T> : JsonConverter
    {
        private readonly Func<T, JToken> write;
        protected WriteConverter(Func<T, JToken> write) => this.write = write;
        public override bool CanRead => false;
        public override bool CanConvert(Type objectType) => typeof(T).IsAssignableFrom(objectType);
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => write((T)value).WriteTo(writer);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => throw new NotSupportedException();
    }

    public class WorkspaceWriteConverter : WriteConverter<WorkspaceModel>
    {
        /// <summary>
        /// The engine controller argument is ignored, and ToJson always writes Bindings as an empty
        /// array. Dynamo's converter uses the engine controller to write the graph's trace data
        /// into Bindings.
        /// </summary>
        public WorkspaceWriteConverter(object engineController) : base(DynFile.ToJson) { }
    }

    public class ConnectorConverter : WriteConverter<ConnectorModel>
    {
        public ConnectorConverter(object logger) : base(DynFile.ConnectorJson) { }
    }

    public class DummyNodeWriteConverter : WriteConverter<DummyNode>
    {
        public DummyNodeWriteConverter() : base(DynFile.NodeJson) { }
    }

    /// <summary>Library function parameters do not exist in this stand-in: it converts nothing.</summary>
    public class TypedParameterConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => false;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => throw new NotSupportedException();
    }

    public class IdReferenceResolver : IReferenceResolver
    {
        private readonly Dictionary<string, object> byId = new Dictionary<string, object>();
        private readonly Dictionary<object, string> byObject = new Dictionary<object, string>();

        public void AddReference(object context, string reference, object value)
        {
            byId[reference] = value;
            byObject[value] = reference;
        }

        public string GetReference(object context, object value)
        {
            if (!byObject.TryGetValue(value, out var id))
                AddReference(context, id = Guid.NewGuid().ToString(), value);
            return id;
        }

        public bool IsReferenced(object context, object value) => byObject.ContainsKey(value);

        public object ResolveReference(object context, string reference) => byId.TryGetValue(reference, out var v) ? v : null;
    }
}
