// Stand-in for the host core server's task management data access: the loaded task objects of
// the applications, read through relation and data accessors. Not the real host; see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using torneTec.HostCoreServer;
using TorneTec.Hbc.Data;

namespace TorneTec.Hbc.Data
{
    public interface IDataAccessor<T>
    {
        T GetValue(IObjectBase entity);
    }

    public interface IRelationAccessor
    {
        IEnumerable<IObjectBase> TopNodes { get; }

        IEnumerable<IObjectBase> Children(IObjectBase parent);
    }

    public interface IAccessTransaction
    {
    }

    public class DataAspect
    {
        /// <summary>
        /// The values of task management objects and the type each is read as.
        /// </summary>
        private static readonly Dictionary<string, Type> Schema = new Dictionary<string, Type>
        {
            { "Id", typeof(string) }, { "Name", typeof(string) }, { "Type", typeof(string) },
            { "TaskSourceGroupId", typeof(string) }, { "TaskTriggerInformation", typeof(string) },
            { "TaskFunctionalityInformation", typeof(string) }, { "DataAcquisitionRasterName", typeof(string) },
            { "SchedulingPolicy", typeof(string) }, { "NumberOfAcceptedOverruns", typeof(int) },
            { "TaskPriority", typeof(int) }, { "RelativeTaskPriority", typeof(int) },
            { "EnableRealTimeTesting", typeof(bool) }, { "Registered", typeof(bool) },
            { "Period", typeof(double) }, { "Offset", typeof(double) }
        };

        private readonly IEnumerable<IObjectBase> applications;

        internal DataAspect(IEnumerable<IObjectBase> applications)
        {
            this.applications = applications;
        }

        public IRelationAccessor GetRelationAccessor(string name)
        {
            switch (name)
            {
                case "TmgtApplicationEntities":
                    return new RelationAccessor(applications, parent => Enumerable.Empty<IObjectBase>());
                case "ApplicationToTask":
                case "GroupToTask":
                    return new RelationAccessor(Enumerable.Empty<IObjectBase>(), parent => ((TmgtObject)parent).Tasks);
                case "ApplicationToGroup":
                    return new RelationAccessor(Enumerable.Empty<IObjectBase>(), parent => ((TmgtObject)parent).Groups);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The accessor of a value by name, or null when the value is not read as type T.
        /// </summary>
        public IDataAccessor<T> GetDataAccessor<T>(string name)
        {
            return GetDataAccessor<T>(name, false);
        }

        public IDataAccessor<T> GetDataAccessor<T>(string name, bool writable)
        {
            Type type;
            return Schema.TryGetValue(name, out type) && type == typeof(T) ? new DataAccessor<T>(name) : null;
        }

        private class RelationAccessor : IRelationAccessor
        {
            private readonly Func<IObjectBase, IEnumerable<IObjectBase>> children;

            public RelationAccessor(IEnumerable<IObjectBase> topNodes, Func<IObjectBase, IEnumerable<IObjectBase>> children)
            {
                TopNodes = topNodes;
                this.children = children;
            }

            public IEnumerable<IObjectBase> TopNodes { get; private set; }

            public IEnumerable<IObjectBase> Children(IObjectBase parent)
            {
                return children(parent);
            }
        }

        private class DataAccessor<T> : IDataAccessor<T>
        {
            private readonly string name;

            public DataAccessor(string name)
            {
                this.name = name;
            }

            public T GetValue(IObjectBase entity)
            {
                IConsistentValue value;
                if (!((TmgtObject)entity).Values.TryGetValue(name, out value))
                {
                    return default(T);
                }
                return (T)Convert.ChangeType(value.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public class TransactionAspect
    {
        public IAccessTransaction StartReadTransaction()
        {
            return new ReadTransaction();
        }

        public void EndReadTransaction(IAccessTransaction transaction)
        {
        }

        private class ReadTransaction : IAccessTransaction
        {
        }
    }

    public class Access
    {
        internal Access(IEnumerable<IObjectBase> applications)
        {
            DataAspect = new DataAspect(applications);
            TransactionAspect = new TransactionAspect();
        }

        public DataAspect DataAspect { get; private set; }

        public TransactionAspect TransactionAspect { get; private set; }
    }

    /// <summary>
    /// A task management object (application, task group or task) with its named values.
    /// </summary>
    public class TmgtObject : IObjectBase
    {
        public IConsistentNode Values { get; set; } = new ConsistentNode("Values");

        public List<TmgtObject> Tasks { get; } = new List<TmgtObject>();

        public List<TmgtObject> Groups { get; } = new List<TmgtObject>();
    }
}

namespace torneTec.Hcs.DataModel
{
    /// <summary>
    /// The task management of the applications in the configuration.
    /// </summary>
    public class TaskManagement
    {
        private Access access;

        public List<TmgtObject> Applications { get; } = new List<TmgtObject>();

        public Access Access
        {
            get { return access ?? (access = new Access(Applications)); }
        }
    }
}
