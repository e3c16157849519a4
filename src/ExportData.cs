/*
 * Writes an XML exchange document to a file as nested entity, relation and property elements,
 * gives each entity a numeric id and turns repeat appearances of a tracked object into id
 * references. The constructor opens the file and leaves the root element open. Callers then nest
 * matching Start/End calls, and Save closes the root and the file. The idOfEntity table is the
 * shared state: StartEntity fills it, EndEntity marks entries finished, and IsExported and
 * FindExportedEntities query it. ReferenceTryGetChild separately hands out one stable placeholder
 * object per parent and child key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.HostCoreServer.SystemConfiguration;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Thrown by EndEntity for a reference that StartEntity never registered; the protected
    /// constructor is the serialization one.
    /// </summary>
    [global::System.Serializable]
    public class ExportIdException : Exception
    {
        #region Constructors

        public ExportIdException()
        {
        }

        public ExportIdException(string message)
            : base(message)
        {
        }

        public ExportIdException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ExportIdException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }

    /// <summary>
    /// Holds all important data (such as the system configuration and output file), generates the output file and
    /// provides the necessary methods to write into, and close the output file.
    /// </summary>
    public class ExportData
    {
        private readonly Stream fileStream;
        /// <summary>
        /// Maps each parent to its own table of child keys and the placeholder objects created for
        /// them by ReferenceTryGetChild.
        /// </summary>
        private readonly Dictionary<object, Dictionary<string, object>> referenceChildren = new Dictionary<object, Dictionary<string, object>>();

        /// <summary>
        /// Pre-incremented before each use, so the first id written is 0; tracked and untracked
        /// entities draw from this one sequence.
        /// </summary>
        private int idCounter = -1;
        /// <summary>
        /// Per tracked reference: First is its id, and Second is the finished flag that
        /// EndEntity(reference) sets. StartEntity adds entries with Second false.
        /// </summary>
        private readonly Dictionary<object, Pair<int, bool>> idOfEntity = new Dictionary<object, Pair<int, bool>>();
        // Contains the pins of all existing devices in the exported system
        public readonly Dictionary<string, object> DevicePins = new Dictionary<string, object>();

        /// <summary>
        /// Creates or overwrites outputFile and leaves the root element open with its version
        /// attribute, so every later write lands inside it until Save. If the file can't be
        /// created, the error goes to standard error and the process exits with code -1.
        /// </summary>
        public ExportData(ISystemConfiguration systemConfiguration, string outputFile, bool migrateObsolete)
        {
            this.ReferenceParent = new Dictionary<object, object>();
            this.SoftwareLinks = new HashSet<ILink>();
            this.LogicalElectricalLinks = new HashSet<ILink>();
            this.SystemConfiguration = systemConfiguration;
            try
            {
                this.fileStream = new FileStream(outputFile, FileMode.Create);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(string.Format(Properties.Resources.FileCreationError, outputFile, e.Message));
                Environment.Exit(-1);
            }

            var settings = new XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8, Indent = true };
            this.MigrateObsolete = migrateObsolete;

            this.Writer = XmlWriter.Create(this.fileStream, settings);
            this.Writer.WriteStartDocument();
            this.Writer.WriteStartElement(XmlNames.ExchangeRoot);
            this.Writer.WriteAttributeString(XmlNames.ExchangeRootVersion, "1.0");
        }

        public bool MigrateObsolete { get; private set; }

        public ISystemConfiguration SystemConfiguration { get; private set; }

        /// <summary>
        /// Reverse map from each placeholder made by ReferenceTryGetChild to the parent it was made
        /// under.
        /// </summary>
        public Dictionary<object, object> ReferenceParent { get; private set; }

        public HashSet<ILink> SoftwareLinks { get; private set; }

        public HashSet<ILink> LogicalElectricalLinks { get; private set; }

        public XmlWriter Writer { get; private set; }

        /// <summary>
        /// The first call for a (parent, childId) pair creates a placeholder, records it in both
        /// maps and returns false; later calls return the same object and true. Example: (p, "a")
        /// gives false and a new object o, a second (p, "a") gives true and o, and
        /// ReferenceParent[o] is p. Null arguments throw.
        /// </summary>
        public bool ReferenceTryGetChild(object parent, string childId, out object child)
        {
            if (parent == null || childId == null)
            {
                throw new ArgumentNullException();
            }
            Dictionary<string, object> children;
            if (!this.referenceChildren.TryGetValue(parent, out children))
            {
                children = new Dictionary<string, object>();
                this.referenceChildren.Add(parent, children);
            }

            if (children.TryGetValue(childId, out child))
            {
                return true;
            }
            else
            {
                child = new object();
                children.Add(childId, child);
                this.ReferenceParent.Add(child, parent);
                return false;
            }
        }

        /// <summary>
        /// Must be called for every component that might need referencing.
        /// </summary>
        public bool StartEntity(string type, object reference, ExportLevel level)
        {
            if (level != ExportLevel.Reference && string.IsNullOrEmpty(type))
            {
                throw new ArgumentException();
            }
            // Without a reference the entity is untracked: it gets a fresh id but can never be
            // referenced later, so Reference level throws here.
            if (reference == null)
            {
                if (level == ExportLevel.Reference)
                {
                    throw new ArgumentNullException();
                }
                this.Writer.WriteStartElement(XmlNames.ExchangeEntity);
                this.Writer.WriteAttributeString(XmlNames.ExchangeEntityType, type);
                this.Writer.WriteAttributeString(XmlNames.ExchangeEntitityId, Convert.ToString(++this.idCounter, ApplicationDataExporter.UsedCulture));
            }
            else
            {
                bool entityAlreadyExported;
                int id;
                bool exported;
                Pair<int, bool> value;
                entityAlreadyExported = this.idOfEntity.TryGetValue(reference, out value);
                if (entityAlreadyExported)
                {
                    id = value.First;
                    exported = value.Second;
                }
                else
                {
                    id = ++this.idCounter;
                    exported = level == ExportLevel.All;
                    this.idOfEntity.Add(reference, FTuple.Get(id, false));
                }
                // A reference element replaces the full entity when the entity was finished
                // before, or when it was seen before and only Identifying level is asked. Example:
                // StartEntity("T", a, All) writes entity id 0 and returns true; after
                // EndEntity(a), the same call writes a reference to 0 and returns false.
                if (entityAlreadyExported && (exported || ExportLevel.Identifying == level))
                {
                    // The reference element is left open like a full entity, so the caller calls
                    // EndEntity in both cases.
                    this.Writer.WriteStartElement(XmlNames.ExchangeEntityRef);
                    this.Writer.WriteAttributeString(XmlNames.ExchangeEntityRefId, Convert.ToString(id, ApplicationDataExporter.UsedCulture));
                    return false;
                }
                if (level == ExportLevel.Reference)
                {
                    // Reached when Reference level meets an entity that is new or not finished; a
                    // new one has already been given an id and table entry above.
                    throw new Exception("Not able to reference the entity as it was not yet written.");
                }
                this.Writer.WriteStartElement(XmlNames.ExchangeEntity);
                this.Writer.WriteAttributeString(XmlNames.ExchangeEntityType, type);
                this.Writer.WriteAttributeString(XmlNames.ExchangeEntitityId, Convert.ToString(id, ApplicationDataExporter.UsedCulture));
            }
            return true;
        }

        /// <summary>
        /// Sets Second on the reference's entry, then closes the element. A reference StartEntity
        /// never saw throws ExportIdException before anything is closed.
        /// </summary>
        public void EndEntity(object reference)
        {
            if (reference != null)
            {
                Pair<int, bool> value;
                if (!this.idOfEntity.TryGetValue(reference, out value))
                {
                    throw new ExportIdException("Entity finished that was not found in the dictionary");
                }
                value.Second = true;
            }
            this.EndEntity();
        }

        public void EndEntity()
        {
            this.Writer.WriteEndElement();
        }

        public void StartRelation(string name)
        {
            this.Writer.WriteStartElement(XmlNames.ExchangeRelation);
            this.Writer.WriteAttributeString(XmlNames.ExchangeRelationName, name);
        }

        public void StartRelation(string name, bool identifying)
        {
            this.Writer.WriteStartElement(XmlNames.ExchangeRelation);
            this.Writer.WriteAttributeString(XmlNames.ExchangeRelationName, name);
            if (identifying)
            {
                this.Writer.WriteAttributeString(XmlNames.ExchangeRelationIdentifying, XmlNames.ExchangeRelationIdentifyingTrue);
            }
        }

        public void EndRelation()
        {
            this.Writer.WriteEndElement();
        }

        public void WriteProperty(string name, object value)
        {
            this.WriteProperty(name, value, false);
        }

        public void WriteProperty(string name, object value, bool identifying)
        {
            this.WriteProperty(name, value, identifying, (string)null);
        }

        public void WriteProperty(string name, object value, bool identifying, bool custom)
        {
            this.WriteProperty(name, value, identifying, custom, null);
        }

        public void WriteProperty(string name, object value, bool identifying, string type)
        {
            this.WriteProperty(name, value, identifying, false, type);
        }

        /// <summary>
        /// Every overload ends here, with identifying and custom false unless given. XmlWriter
        /// needs attributes before content, so both flags and the set type are written before any
        /// text or item.
        /// </summary>
        public void WriteProperty(string name, object value, bool identifying, bool custom, string type)
        {
            //write property
            this.Writer.WriteStartElement(XmlNames.ExchangeProperty);
            this.Writer.WriteAttributeString(XmlNames.ExchangePropertyName, name);
            if (identifying)
            {
                this.Writer.WriteAttributeString(XmlNames.ExchangeEntityIdentifying, XmlNames.ExchangeEntityIdentifyingTrue);
            }
            if (custom)
            {
                this.Writer.WriteAttributeString(XmlNames.ExchangeEntityCustom, XmlNames.ExchangeEntityCustomTrue);
            }
            // Any IList, arrays included, becomes a set with one item element per entry. Anything
            // else, strings included, is a single text value formatted with the exporter's
            // culture, and null gives empty text.
            if (!(value is System.Collections.IList))
            {
                this.Writer.WriteString(Convert.ToString(value, ApplicationDataExporter.UsedCulture));
                this.Writer.WriteEndElement();
            }//write value(s) for complex properties
            else
            {
                this.Writer.WriteAttributeString(XmlNames.ExchangePropertyType, XmlNames.ExchangePropertyTypeSet);
                foreach (var item in (System.Collections.IList)value)
                {
                    this.Writer.WriteElementString(XmlNames.ExchangePropertyItem, Convert.ToString(item, ApplicationDataExporter.UsedCulture));
                }
                this.Writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one property for each public property of obj's runtime type that directly carries
        /// ExportPropertyAttribute. It uses the attribute's PropertyName when set, otherwise the
        /// property's own name, plus the attribute's identifying flag. The order follows
        /// reflection, which is not guaranteed.
        /// </summary>
        public void WriteAttributedProperties(Object obj)
        {
            var properties = obj.GetType().GetProperties();
            foreach (var propertyInfo in properties)
            {
                var attribute = propertyInfo.GetCustomAttributes(typeof(ExportPropertyAttribute), false).FirstOrDefault() as ExportPropertyAttribute;
                if (attribute != null)
                {
                    if (!string.IsNullOrEmpty(attribute.PropertyName))
                    {
                        this.WriteProperty(attribute.PropertyName, propertyInfo.GetValue(obj, null), attribute.Identifying);
                    }
                    else
                    {
                        this.WriteProperty(propertyInfo.Name, propertyInfo.GetValue(obj, null), attribute.Identifying);
                    }
                }
            }
        }

        public void WriteComment(string text)
        {
            this.Writer.WriteComment(text);
        }


        /// <summary>
        /// Must be the last call: it closes the root left open by the constructor and flushes the
        /// writer's buffered output into the stream before the stream is closed.
        /// </summary>
        public void Save()
        {
            this.Writer.WriteEndElement();
            this.Writer.WriteEndDocument();
            this.Writer.Flush();
            this.fileStream.Flush();
            this.fileStream.Close();
        }

        public bool IsExported(object obj)
        {
            return this.idOfEntity.ContainsKey(obj);
        }

        /// <summary>
        /// Only finished entities (Second set) are matched. The query is deferred, so it reads the
        /// table when enumerated, and adding entries during enumeration throws.
        /// </summary>
        public IEnumerable<object> FindExportedEntities(Predicate<object> predicate)
        {
            return this.idOfEntity.Where(entry => entry.Value.Second && predicate((entry.Key))).Select(entry => entry.Key);
        }
    }
}
