/*
 * Builds an in-memory tree of export entities and later streams it into an ExportData in one
 * depth-first pass. Each item keeps its children in named relations, and each relation has an
 * identifying flag that is passed to StartRelation. Children are only created through AddChild,
 * which links them to their parent. Children and TryGetFirstChild find existing nodes by relation,
 * type and identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.Common.Foundation.FundamentalTypes;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Konfigurationselement auf der Exportschnittstelle
    /// </summary>
    internal class ExportItem
    {
        public ExportItem Parent { get; private set; }

        public string Type { get; private set; }

        public string Identifier { get; private set; }

        /// <summary>
        /// For items made by AddChild this is never null: when no reference is given the item uses
        /// itself, so StartEntity and EndEntity always receive an object.
        /// </summary>
        public object Reference { get; private set; }

        public Action PropertyAction { get; set; }

        public bool Completed { get; set; }

        /// <summary>
        /// Maps a relation name to its children, kept in insertion order, and its identifying flag;
        /// a relation created by AddChild starts as non-identifying.
        /// </summary>
        private readonly Dictionary<string, Pair<List<ExportItem>, bool>> childRelations =
            new Dictionary<string, Pair<List<ExportItem>, bool>>();


        public ExportItem()
        {
        }


        private ExportItem(ExportItem parent, string type, string identifier, object reference, bool completed)
        {
            this.Parent = parent;
            this.Type = type;
            this.Identifier = identifier;
            this.Reference = reference ?? this;
            this.Completed = completed;
        }

        public ExportItem AddChild(string relationName, string type, object reference, bool completed)
        {
            return AddChild(relationName, type, null, reference, completed);
        }

        /// <summary>
        /// Throws ArgumentException on a null or empty relation name. Otherwise it appends the
        /// child to that relation, creating the relation on first use, and returns the child so its
        /// PropertyAction and grandchildren can be set.
        /// </summary>
        public ExportItem AddChild(string relationName, string type, string identifier, object reference, bool completed)
        {
            if (string.IsNullOrEmpty(relationName))
            {
                throw new System.ArgumentException();
            }

            ExportItem child = new ExportItem(this, type, identifier, reference, completed);
            Pair<List<ExportItem>, bool> relation;
            if (childRelations.TryGetValue(relationName, out relation))
            {
                relation.First.Add(child);
            }
            else
            {
                childRelations.Add(relationName, new Pair<List<ExportItem>, bool>(new List<ExportItem>() { child }, false));
            }

            return child;
        }

        /// <summary>
        /// Can be called before any child exists: it then creates an empty relation with the flag,
        /// and later AddChild calls keep that flag. An empty relation is still written as a
        /// StartRelation/EndRelation pair.
        /// </summary>
        public void SetRelationIdentifying(string relationName, bool identifying)
        {
            Pair<List<ExportItem>, bool> relation;
            if (childRelations.TryGetValue(relationName, out relation))
            {
                relation.Second = identifying;
            }
            else
            {
                childRelations.Add(relationName, new Pair<List<ExportItem>, bool>(new List<ExportItem>(), identifying));
            }
        }

        public IEnumerable<ExportItem> Children(string relationName)
        {
            Pair<List<ExportItem>, bool> relation;
            // Returns the stored list itself, or an empty sequence for an unknown relation.
            return !childRelations.TryGetValue(relationName, out relation) ? 
                Enumerable.Empty<ExportItem>() : relation.First;
        }

        public bool TryGetFirstChild(string relationName, string type, out ExportItem result)
        {
            return TryGetFirstChild(relationName, type, null, out result);
        }

        public bool TryGetFirstChild(string relationName, string type, string identifier, out ExportItem result)
        {
            Pair<List<ExportItem>, bool> relation;
            if (childRelations.TryGetValue(relationName, out relation))
            {
                // Type must match exactly. A null identifier matches any child of that type;
                // otherwise the child needs an equal non-null Identifier.
                result = relation.First.FirstOrDefault(child => child.Type.Equals(type)
                    && (identifier == null || (child.Identifier != null && child.Identifier.Equals(identifier))));
                return result != null;
            }
            result = null;
            return false;
        }

        public void Write(ExportData exportData)
        {
            Write(exportData, null);
        }

        private void Write(ExportData exportData, IEnumerable<string> relations)
        {
            if (exportData == null)
            {
                throw new System.ArgumentNullException();
            }
            // When StartEntity returns false, the property action and all relations are skipped,
            // but the entity is still closed below, so start and end calls stay paired.
            if (exportData.StartEntity(Type, Reference, ExportLevel.All))
            {
                if (PropertyAction != null)
                {
                    PropertyAction();
                }

                // A null filter means every relation is written; the array is handed to each
                // child, so a filter applies to the whole subtree.
                var relationArray = relations == null ? null : relations.ToArray();

                bool relationPredicate(KeyValuePair<string, Pair<List<ExportItem>, bool>> relationPair)
                {
                    return relationArray == null || relationArray.Contains(relationPair.Key);
                }
                foreach (KeyValuePair<string, Pair<List<ExportItem>, bool>> relationPair in
                    childRelations.Where(relationPredicate))
                {
                    exportData.StartRelation(relationPair.Key, relationPair.Value.Second);
                    foreach (ExportItem child in relationPair.Value.First)
                    {
                        child.Write(exportData, relationArray);
                    }
                    exportData.EndRelation();
                }
            }
            // Completed items close with their Reference; the others use the parameterless
            // EndEntity.
            if (Completed)
            {
                exportData.EndEntity(Reference);
            }
            else
            {
                exportData.EndEntity();
            }
        }
    }
}
