// Stand-in for the host core server's external cable harness: connections with their two pin
// groups of pins. Not the real host; see README.md.
using System.Collections;
using System.Collections.Generic;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.HostCoreServer.DataModel
{
    /// <summary>
    /// A pin of the cable harness: its id names it, its parent is the bucket it belongs to.
    /// </summary>
    public interface INode
    {
        string Id { get; }

        object Parent { get; }
    }

    public interface INodeSet : IEnumerable<INode>
    {
    }

    public class Node : INode
    {
        public string Id { get; set; }

        public object Parent { get; set; }
    }

    public class NodeSet : INodeSet
    {
        public List<INode> Nodes { get; } = new List<INode>();

        public IEnumerator<INode> GetEnumerator()
        {
            return Nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Nodes.GetEnumerator();
        }
    }
}

namespace torneTec.HostCoreServer.ExternalWiring
{
    public interface IConnection
    {
        IList<INodeSet> Ports { get; }
    }

    public interface ITopology : ISystemConfigurationComponent
    {
        IList<IConnection> Connections { get; }
    }

    public class Connection : IConnection
    {
        public IList<INodeSet> Ports { get; } = new List<INodeSet>();
    }

    public class ExternalWiringTopology : Component, ITopology
    {
        public ExternalWiringTopology()
        {
            Type = ComponentType.ExternalWiring;
        }

        public IList<IConnection> Connections { get; } = new List<IConnection>();
    }
}
