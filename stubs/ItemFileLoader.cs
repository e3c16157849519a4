// Stand-in for the host core server: reads the item files of an application from the plain XML
// form of this stand-in (see README.md) into stand-in objects. Not the real host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace torneTec.HostCoreServer.ApplicationFrame
{
    /// <summary>
    /// Turns elements into objects: the element name names the class, attributes set properties
    /// or fields (public or not), a child element named like a member fills that member (a list
    /// gets one object per element inside it, a consistent node gets the tree of named values).
    /// An attribute key="k" registers an object, and "#k" as a value or &lt;Ref to="k"/&gt; in a
    /// list refers to it, across all item files of the application that were loaded. A loaded object's Parent
    /// member is set to the object that holds it.
    /// </summary>
    internal class ItemFileLoader
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, Type> TypesByName = typeof(ItemFileLoader).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.IsNested)
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

        private readonly Dictionary<string, object> keys = new Dictionary<string, object>();
        private readonly List<Action> references = new List<Action>();

        public object Load(string fileName)
        {
            var document = new XmlDocument();
            document.Load(fileName);
            return LoadObject(document.DocumentElement, null);
        }

        /// <summary>
        /// Sets every reference once all item files are loaded.
        /// </summary>
        public void ResolveReferences()
        {
            foreach (var reference in references)
            {
                reference();
            }
            references.Clear();
        }

        /// <summary>
        /// The object of a key; null for a key that no loaded item file holds, as when the item
        /// file that holds it is missing, so the reference is left out.
        /// </summary>
        private object Lookup(string key)
        {
            object result;
            keys.TryGetValue(key.TrimStart('#'), out result);
            return result;
        }

        private object LoadObject(XmlElement element, object parent)
        {
            Type type;
            var typeName = element.GetAttribute("Type");
            if (!TypesByName.TryGetValue(element.Name, out type) || (typeName.Length > 0 && element.Name == "Object"))
            {
                type = typeof(ItemFileLoader).Assembly.GetType(typeName);
            }
            if (type == null)
            {
                throw new XmlException("No stand-in class for element " + element.Name);
            }
            var result = Activator.CreateInstance(type, true);
            if (parent != null)
            {
                SetParent(result, parent);
            }
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.Name == "key")
                {
                    keys.Add(attribute.Value, result);
                }
                else if (!(attribute.Name == "Type" && element.Name == "Object"))
                {
                    SetValue(result, attribute.Name, attribute.Value);
                }
            }
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                FillMember(result, child);
            }
            return result;
        }

        private static void SetParent(object item, object parent)
        {
            var member = FindMember(item.GetType(), "Parent");
            if (member != null && MemberType(member).IsInstanceOfType(parent) && GetMember(item, member) == null)
            {
                SetMember(item, member, parent);
            }
        }

        private void SetValue(object target, string name, string text)
        {
            var member = FindMember(target.GetType(), name);
            if (member == null)
            {
                throw new XmlException(string.Format("{0} has no member {1}", target.GetType().Name, name));
            }
            var type = MemberType(member);
            if (text.StartsWith("#") && type != typeof(string) && !type.IsValueType)
            {
                references.Add(() => SetMember(target, member, Lookup(text)));
            }
            else
            {
                SetMember(target, member, Convert(text, type));
            }
        }

        private void FillMember(object target, XmlElement element)
        {
            var member = FindMember(target.GetType(), element.Name);
            if (member == null)
            {
                throw new XmlException(string.Format("{0} has no member {1}", target.GetType().Name, element.Name));
            }
            var type = MemberType(member);
            var children = element.ChildNodes.OfType<XmlElement>().ToList();
            if (typeof(IConsistentElement).IsAssignableFrom(type))
            {
                SetMember(target, member, LoadNode(element));
            }
            else if (type != typeof(string) && !type.IsArray && typeof(IEnumerable).IsAssignableFrom(type))
            {
                var collection = GetMember(target, member) ?? CreateCollection(type);
                SetMember(target, member, collection);
                foreach (var child in children)
                {
                    AddToCollection(collection, child, target);
                }
            }
            else if (children.Count == 1)
            {
                SetMember(target, member, LoadObject(children[0], target));
            }
            else
            {
                SetValue(target, element.Name, element.InnerText);
            }
        }

        private void AddToCollection(object collection, XmlElement element, object owner)
        {
            var dictionary = collection as IDictionary;
            var itemType = ItemType(collection.GetType());
            object item;
            if (element.Name == "Ref")
            {
                var key = element.GetAttribute("to");
                references.Add(() =>
                {
                    var referenced = Lookup(key);
                    if (referenced != null)
                    {
                        Add(collection, referenced);
                    }
                });
                return;
            }
            if (typeof(IConsistentElement).IsAssignableFrom(itemType))
            {
                item = LoadNode(element);
            }
            else if (TypesByName.ContainsKey(element.Name) || element.Name == "Object")
            {
                item = LoadObject(element, owner);
            }
            else
            {
                item = Convert(element.InnerText, itemType);
            }
            if (dictionary != null)
            {
                dictionary.Add(element.GetAttribute("Name").Length > 0 ? element.GetAttribute("Name") : element.Name, item);
            }
            else
            {
                Add(collection, item);
            }
        }

        private static void Add(object collection, object item)
        {
            collection.GetType().GetMethod("Add", new[] { ItemType(collection.GetType()) }).Invoke(collection, new[] { item });
        }

        private static Type ItemType(Type collectionType)
        {
            var generic = collectionType.GetInterfaces().Concat(new[] { collectionType })
                .FirstOrDefault(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(ICollection<>) || i.GetGenericTypeDefinition() == typeof(IDictionary<,>)));
            if (generic == null)
            {
                return typeof(object);
            }
            var arguments = generic.GetGenericArguments();
            return arguments[arguments.Length - 1];
        }

        private static object CreateCollection(Type type)
        {
            if (!type.IsInterface && !type.IsAbstract)
            {
                return Activator.CreateInstance(type, true);
            }
            var itemType = type.IsGenericType ? type.GetGenericArguments().Last() : typeof(object);
            return Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
        }

        /// <summary>
        /// An element with child elements, or with Node="true", is a node; any other element is a
        /// value, its text converted to the type its Type attribute names (string by default). A
        /// Name attribute gives a name that is not an XML name, Enabled="false" disables a value,
        /// and any other attribute of a node is a string value of that node.
        /// </summary>
        internal static IConsistentElement LoadNode(XmlElement element)
        {
            var name = element.HasAttribute("Name") ? element.GetAttribute("Name") : element.Name;
            var children = element.ChildNodes.OfType<XmlElement>().ToList();
            if (children.Count == 0 && element.GetAttribute("Node") != "true" && element.Attributes.Count == element.Attributes.OfType<XmlAttribute>().Count(a => a.Name == "Name" || a.Name == "Type" || a.Name == "Enabled"))
            {
                var valueType = element.HasAttribute("Type") ? ValueTypes[element.GetAttribute("Type")] : typeof(string);
                return new ConsistentValue(name, Convert(element.InnerText, valueType)) { Enabled = element.GetAttribute("Enabled") != "false" };
            }
            var node = new ConsistentNode(name);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.Name != "Name" && attribute.Name != "Node")
                {
                    node.Add(new ConsistentValue(attribute.Name, attribute.Value));
                }
            }
            foreach (var child in children)
            {
                node.Add(LoadNode(child));
            }
            return node;
        }

        private static readonly Dictionary<string, Type> ValueTypes = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "int", typeof(int) }, { "uint", typeof(uint) }, { "long", typeof(long) },
            { "double", typeof(double) }, { "bool", typeof(bool) }
        };

        private static object Convert(string text, Type type)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (type.IsArray)
            {
                var parts = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var array = Array.CreateInstance(type.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++)
                {
                    array.SetValue(Convert(parts[i].Trim(), type.GetElementType()), i);
                }
                return array;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            return System.Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, Culture);
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var property = current.GetProperty(name, Members | BindingFlags.DeclaredOnly);
                if (property != null && (property.GetSetMethod(true) != null || current.GetField("<" + name + ">k__BackingField", Members) != null))
                {
                    return property;
                }
                var field = current.GetField(name, Members | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private static Type MemberType(MemberInfo member)
        {
            var property = member as PropertyInfo;
            return property != null ? property.PropertyType : ((FieldInfo)member).FieldType;
        }

        private static object GetMember(object target, MemberInfo member)
        {
            var property = member as PropertyInfo;
            return property != null ? property.GetValue(target, null) : ((FieldInfo)member).GetValue(target);
        }

        private static void SetMember(object target, MemberInfo member, object value)
        {
            var property = member as PropertyInfo;
            if (property == null)
            {
                ((FieldInfo)member).SetValue(target, value);
            }
            else if (property.GetSetMethod(true) != null)
            {
                property.SetValue(target, value, null);
            }
            else
            {
                property.DeclaringType.GetField("<" + property.Name + ">k__BackingField", Members).SetValue(target, value);
            }
        }
    }
}
