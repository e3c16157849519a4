using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer;


namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Helper routines
    /// </summary>
    class NavigateConsistentNodes
    {
        /// <summary>
        /// Get a value from the rti file.
        /// </summary>
        /// <param name="node">The context, where to begin the search.</param>
        /// <param name="value">The value that is found.</param>
        /// <param name="path">The relative path of the consistent value.</param>
        /// <returns>True if the value was found.</returns>
        internal static bool TryGetConsistentValue(IConsistentNode node, out object value, string path)
        {
            // Forwards with enabledOnly false, so a disabled value still counts as found.
            return TryGetConsistentValue(node, out value, path, false);
        }

        /// <summary>
        /// Get the value from the rti file.
        /// </summary>
        /// <param name="node">The context, where to begin the search.</param>
        /// <param name="value">The value that is found.</param>
        /// <param name="path">The relative path of the consistent value.</param>
        /// <param name="enabledOnly">Look only for enabled values</param>
        /// <returns>True if the value was found (and is enabled, if only enabled values are requested).</returns>
        internal static bool TryGetConsistentValue(IConsistentNode node, out object value, string path, bool enabledOnly)
        {
            // Split the path
            var steps = path.Contains(XmlNames.ValuePathSeparator)
                ? path.Substring(0, path.LastIndexOf(XmlNames.ValuePathSeparator, StringComparison.Ordinal)).Split(XmlNames.ValuePathSeparator[0])
                : new string[0];

            // Get the node that acts as a container of the value
            IConsistentNode container;
            // All steps except the last segment name containers; the last segment is the property.
            // For "A/B/C" with separator "/", steps are A and B and the property is C.
            IConsistentValue conValue;
            if (TryGetConsistentNode(node, out container, steps) &&
                container.TryGetValue(GetPropertyNameFromPath(path), out conValue))
            {
                value = conValue.Value;
                // A value that exists but is disabled still sets value, yet returns false when
                // enabledOnly is true.
                return !enabledOnly || conValue.Enabled;
            }
            // On failure value is never null: callers get a placeholder ConsistentValue wrapping a
            // fresh object, not the found value.
            value = new ConsistentValue(GetPropertyNameFromPath(path), new object());
            return false;
        }

        /// <summary>
        /// Get a node from the rti file context
        /// </summary>
        /// <param name="node">The context, where to begin the search.</param>
        /// <param name="result">The node that is found.</param>
        /// <param name="pathArray">The relative path of the consistent value.</param>
        /// <returns>True if every step of the path was found.</returns>
        static bool TryGetConsistentNode(IConsistentNode node, out IConsistentNode result, IEnumerable<string> pathArray)
        {
            // Iterate over the path array that identifies the containers
            foreach (var item in pathArray)
            {
                // Check if it is contained in the current container
                if (!node.Names.Contains(item))
                {
                    // On a missing step the deepest node reached is returned, but the false result
                    // tells the caller not to use it.
                    result = node;
                    return false;
                }
                node = node.GetNode(item);
            }
            result = node;
            return true;
        } 

        /// <summary>
        /// Get the leaf node of the path.
        /// </summary>
        /// <param name="path">The relative path of the consistent value.</param>
        /// <returns>The leaf node of the path</returns>
        public static string GetPropertyNameFromPath(string path)
        {
            // A path without a separator is itself the property name; a path ending in the
            // separator yields an empty name.
            if (!path.Contains(XmlNames.ValuePathSeparator))
            {
                return path;
            }
            return path.Substring(path.LastIndexOf(XmlNames.ValuePathSeparator[0]) + 1);
        }
    }
}
