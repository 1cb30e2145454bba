// Stand-in for Dynamo's core node types (CoreNodeModels): the input, watch, gate, drop-down and
// selection nodes that the Generative Design extension handles; not Dynamo's own code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using Dynamo.Graph;
using Dynamo.Graph.Nodes;
using Newtonsoft.Json.Linq;

namespace CoreNodeModels.Input
{
    /// <summary>An input node holding one value of type T, read and written as "InputValue".</summary>
    public abstract class BasicInput<T> : NodeModel
    {
        private T value;
        public T Value { get => value; set => Set(ref this.value, value, nameof(Value)); }
        public override bool IsInputNode => true;

        protected internal override bool UpdateValueCore(string name, string value)
        {
            if (name != "Value")
                return false;
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }

        protected internal override void Evaluate() => CachedValue = Value;
        protected internal override void ReadJson(JObject json) => Value = json["InputValue"] is JToken t ? t.ToObject<T>() : default;
        protected internal override void WriteJson(JObject json) => json["InputValue"] = JToken.FromObject(Value ?? (object)"");
    }

    public abstract class SliderBase<T> : BasicInput<T> where T : IComparable<T>
    {
        private T min, max, step;
        public T Min { get => min; set => Set(ref min, value, nameof(Min)); }
        public T Max { get => max; set => Set(ref max, value, nameof(Max)); }
        public T Step { get => step; set => Set(ref step, value, nameof(Step)); }

        protected internal override void ReadJson(JObject json)
        {
            base.ReadJson(json);
            Min = json.Value<T>("MinimumValue");
            Max = json.Value<T>("MaximumValue");
            Step = json.Value<T>("StepValue");
        }

        protected internal override void WriteJson(JObject json)
        {
            base.WriteJson(json);
            json["MinimumValue"] = JToken.FromObject(Min);
            json["MaximumValue"] = JToken.FromObject(Max);
            json["StepValue"] = JToken.FromObject(Step);
        }
    }

    public class IntegerSlider : SliderBase<int> { }

    public class IntegerSlider64Bit : SliderBase<long> { }

    public class DoubleSlider : SliderBase<double> { }

    /// <summary>A number node; its value is the text the user typed.</summary>
    public class DoubleInput : BasicInput<string>
    {
        protected internal override void Evaluate()
            => CachedValue = double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    public class StringInput : BasicInput<string> { }

    public class BoolSelector : BasicInput<bool> { }

    /// <summary>A file or directory path node.</summary>
    public abstract class FileSystemBrowser : BasicInput<string> { }

    public class Filename : FileSystemBrowser { }

    public class Directory : FileSystemBrowser { }
}

namespace CoreNodeModels
{
    public class DynamoDropDownItem
    {
        public DynamoDropDownItem(string name, object item) { Name = name; Item = item; }
        public string Name { get; }
        public object Item { get; }
    }

    /// <summary>A drop-down node: a list of items, one of them selected.</summary>
    public abstract class DSDropDownBase : NodeModel
    {
        private int selectedIndex = -1;
        public ObservableCollection<DynamoDropDownItem> Items { get; } = new ObservableCollection<DynamoDropDownItem>();
        public int SelectedIndex { get => selectedIndex; set => Set(ref selectedIndex, value, nameof(SelectedIndex)); }
        public override bool IsInputNode => true;

        /// <summary>Takes "index" or "index:name", as the GD client sends a choice.</summary>
        protected internal override bool UpdateValueCore(string name, string value)
        {
            if (name != "Value")
                return false;
            SelectedIndex = int.Parse(value.Split(':')[0], CultureInfo.InvariantCulture);
            return true;
        }

        protected internal override void Evaluate()
            => CachedValue = SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex].Item : null;

        protected internal override void ReadJson(JObject json)
        {
            foreach (var item in json["Items"] ?? new JArray())
                Items.Add(new DynamoDropDownItem((string)item, (string)item));
            SelectedIndex = json.Value<int?>("SelectedIndex") ?? -1;
        }

        protected internal override void WriteJson(JObject json)
        {
            json["Items"] = new JArray(Items.Select(i => i.Name));
            json["SelectedIndex"] = SelectedIndex;
        }
    }

    /// <summary>A drop-down of items written in the graph.</summary>
    public class CustomSelection : DSDropDownBase { }

    /// <summary>A node holding elements selected in the host application.</summary>
    public abstract class SelectionBase<TSelection, TResult> : NodeModel
    {
        private readonly List<TSelection> selection = new List<TSelection>();
        public IEnumerable<TSelection> Selection => selection;
        public string Text => selection.Count == 0 ? "Nothing selected" : string.Join(",", selection);
        public override bool IsInputNode => true;

        public void Select(object parameters)
        {
            selection.Clear();
            if (parameters is IEnumerable<TSelection> items)
                selection.AddRange(items);
            else if (parameters is TSelection item)
                selection.Add(item);
            State = selection.Count == 0 ? ElementState.Warning : ElementState.Active;
            MarkNodeAsModified();
        }

        public override XmlElement Serialize(XmlDocument document, SaveContext context)
        {
            var element = base.Serialize(document, context);
            foreach (var item in selection)
            {
                var instance = document.CreateElement("instance");
                instance.SetAttribute("id", item.ToString());
                element.AppendChild(instance);
            }
            return element;
        }

        protected internal override void Evaluate() => CachedValue = selection.Select(s => (object)s).ToList();

        protected internal override void ReadJson(JObject json)
            => Select((json["InstanceId"] ?? new JArray()).Select(t => t.ToObject<TSelection>()).ToList());

        protected internal override void WriteJson(JObject json) => json["InstanceId"] = new JArray(selection.Select(s => JToken.FromObject(s)));
    }

    /// <summary>A selection of host elements by their ids.</summary>
    public class ElementSelection : SelectionBase<string, string> { }

    public class Watch : NodeModel
    {
        protected internal override void Evaluate()
        {
            var input = InputNode(0);
            if (input is Watch)
                input.Evaluate();
            CachedValue = input?.CachedValue;
        }
    }
}

namespace CoreNodeModels.Logic
{
    public class Gate : NodeModel
    {
        private bool value;
        public bool Value { get => value; set => Set(ref this.value, value, nameof(Value)); }
        protected internal override void ReadJson(JObject json) => Value = json.Value<bool?>("InputValue") ?? false;
        protected internal override void WriteJson(JObject json) => json["InputValue"] = Value;
    }
}
