// Stand-in for the host core server's consistent data trees (named nodes and values, as in the
// ConfigData of blocks). Not the real host; see README.md.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace torneTec.HostCoreServer
{
    public interface IObjectBase
    {
    }

    public interface IConsistentElement
    {
        string Name { get; }

        IConsistentElement Parent { get; }

        IConsistentElement Root { get; }
    }

    public interface IConsistentValue : IConsistentElement
    {
        object Value { get; }

        bool Enabled { get; }
    }

    public interface INamedElementCollection<T> : IEnumerable<T>
    {
        ICollection<string> Names { get; }
    }

    public interface IConsistentNode : IConsistentElement, INamedElementCollection<IConsistentElement>
    {
        IConsistentElement this[string name] { get; }

        IConsistentNode GetNode(string name);

        bool TryGetValue(string name, out IConsistentValue value);

        /// <summary>
        /// The value at a path of node names and a value name separated by '\\'.
        /// </summary>
        IConsistentValue GetValue(string path);

        /// <summary>
        /// Reads the value at a path of node names and a value name separated by '/'.
        /// </summary>
        bool TryGetConsistentValue(out object value, string path);
    }

    public class ConsistentValue : IConsistentValue
    {
        public ConsistentValue(string name, object value)
        {
            Name = name;
            Value = value;
            Enabled = true;
        }

        public string Name { get; private set; }

        public object Value { get; set; }

        public bool Enabled { get; set; }

        public IConsistentElement Parent { get; internal set; }

        public IConsistentElement Root
        {
            get { return Parent == null ? this : Parent.Root; }
        }

        public override string ToString()
        {
            return System.Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ConsistentNode : IConsistentNode, ICollection<IConsistentElement>
    {
        private readonly List<IConsistentElement> elements = new List<IConsistentElement>();

        public ConsistentNode(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public IConsistentElement Parent { get; internal set; }

        public IConsistentElement Root
        {
            get { return Parent == null ? this : Parent.Root; }
        }

        public ICollection<string> Names
        {
            get { return elements.Select(e => e.Name).ToList(); }
        }

        public IConsistentElement this[string name]
        {
            get { return elements.FirstOrDefault(e => e.Name == name); }
        }

        public IConsistentNode GetNode(string name)
        {
            return this[name] as IConsistentNode;
        }

        public bool TryGetValue(string name, out IConsistentValue value)
        {
            value = this[name] as IConsistentValue;
            return value != null;
        }

        public IConsistentValue GetValue(string path)
        {
            var steps = path.Split('\\');
            IConsistentNode node = this;
            for (int i = 0; i < steps.Length - 1 && node != null; i++)
            {
                node = node.GetNode(steps[i]);
            }
            IConsistentValue found = null;
            if (node != null)
            {
                node.TryGetValue(steps[steps.Length - 1], out found);
            }
            return found;
        }

        public bool TryGetConsistentValue(out object value, string path)
        {
            var steps = path.Split('/');
            IConsistentNode node = this;
            for (int i = 0; i < steps.Length - 1 && node != null; i++)
            {
                node = node.GetNode(steps[i]);
            }
            IConsistentValue found = null;
            if (node != null && node.TryGetValue(steps[steps.Length - 1], out found))
            {
                value = found.Value;
                return true;
            }
            value = null;
            return false;
        }

        public int Count
        {
            get { return elements.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(IConsistentElement item)
        {
            var node = item as ConsistentNode;
            if (node != null)
            {
                node.Parent = this;
            }
            var value = item as ConsistentValue;
            if (value != null)
            {
                value.Parent = this;
            }
            elements.Add(item);
        }

        public void Clear()
        {
            elements.Clear();
        }

        public bool Contains(IConsistentElement item)
        {
            return elements.Contains(item);
        }

        public void CopyTo(IConsistentElement[] array, int arrayIndex)
        {
            elements.CopyTo(array, arrayIndex);
        }

        public bool Remove(IConsistentElement item)
        {
            return elements.Remove(item);
        }

        public IEnumerator<IConsistentElement> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return elements.GetEnumerator();
        }
    }
}
