/*
 * Reads property values according to rules in ApplicationDataExporter.MappingDocument and writes
 * them into an ExportData. AddPropertiesXPath selects rule nodes by XPath, gathers their named
 * property entries and keeps the last entry for each name. It passes each entry to
 * AnalyzePropertyNode, which resolves the value through ValueFromNode and writes it. A value comes
 * either from alternatives chosen by regex conditions or from one access source: a constant, a
 * consistent data model node (the node itself, its root, or with an enabled flag), or an interface
 * object read through a data accessor or by reflection. ProcessModificationNodes then applies
 * regex replacements and arithmetic to the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Text.RegularExpressions;
using System.Linq;
using torneTec.ConfigurationDesk.ApplicationDataExporter.Properties;
using TorneTec.Hbc.Data;
using torneTec.HostCoreServer;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
  {
  static class MappingRuleHelper
    {
    #region enums
    /// <summary>
    /// Source a mapping entry reads its value from, chosen by AnalyzeAccessType from the entry's
    /// access attribute.
    /// </summary>
    enum MappingAccessType
      {
      DataModel,
      DataModelRoot,
      DataModelEnabled,
      Interface,
      Constant
      }
    #endregion

    #region mapping

    /// <summary>
    /// Adds all properties and relations according to search xpath to exportData
    /// </summary>
    public static void AddPropertiesXPath( IConsistentNode consistentNode, string xPath, ExportData exportData )
      {
      // The shorter overloads forward to the five-argument version, passing null for the node,
      // object or entity they do not take.
      AddPropertiesXPath( consistentNode, null, null, xPath, exportData );
      }

    /// <summary>
    /// Adds all properties and relations according to search xpath to exportData
    /// </summary>
    public static void AddPropertiesXPath( object classObj, string xPath, ExportData exportData )
      {
      AddPropertiesXPath( null, classObj, null, xPath, exportData );
      }

    /// <summary>
    /// Adds all properties and relations according to search xpath to exportData
    /// </summary>
    public static void AddPropertiesXPath( object classObj, IObjectBase entity, string xPath, ExportData exportData )
      {
      AddPropertiesXPath( null, classObj, entity, xPath, exportData );
      }

    /// <summary>
    /// Adds all properties and relations according to search xpath to exportData
    /// </summary>
    public static void AddPropertiesXPath( IConsistentNode consistentNode, object classObj, string xPath, ExportData exportData )
      {
      AddPropertiesXPath( consistentNode, classObj, null, xPath, exportData );
      }

    /// <summary>
    /// Adds all properties and relations according to search xpath to exportData
    /// </summary>
    /// <param name="entity">Entity of tree rooted accessor.</param>
    public static void AddPropertiesXPath( IConsistentNode consistentNode, object classObj, IObjectBase entity, string xPath, ExportData exportData )
      {
      // Rules are looked up in the shared mapping document, not in exportData.
      XmlNodeList nodes = ApplicationDataExporter.MappingDocument.SelectNodes( xPath );

      // A query that matches nothing is fatal: the error goes to standard error and the process
      // exits with code -1.
      if( nodes.Count == 0 )
        {
        Console.Error.WriteLine( String.Format( Resources.ItemNotFoundMappingRule, xPath, null, null, null ) );
        System.Environment.Exit( -1 );
        }

      // get all mapping entries with name attribute recursively
      var attributeNodes = new List<XmlNode>();
      // Holds the names already kept during the backward pass below. Walking from the end means
      // the last entry with a given name survives and earlier ones are removed. Example: entries
      // A1, B, A2 in that order leave B, A2, and the survivors keep their original relative order.
      var writtenPropNames = new HashSet<string>();

      foreach( XmlNode node in nodes )
        {
        // Only direct child property entries that carry a name attribute are collected; unnamed
        // entries and deeper descendants are ignored.
        XmlNodeList nodeList = node.SelectNodes( string.Format( "{0}[@{1}]",
                                                                XmlNames.MappingProperty,
                                                                XmlNames.MappingAttributeName ) );
        if( nodeList != null )
          attributeNodes.AddRange( nodeList.Cast<XmlNode>() );
        }

      // Combine rules with same name, prefer further back
      for( int i = attributeNodes.Count - 1; i >= 0; i-- )
        {
        // The attribute is present because the XPath above required it.
        string name = attributeNodes[ i ].Attributes[ XmlNames.MappingAttributeName ].Value;
        
        if( writtenPropNames.Contains( name ) )
          attributeNodes.Remove( attributeNodes[ i ] );
        else
          writtenPropNames.Add( name );
        }

      foreach( XmlNode node in attributeNodes )
        AnalyzePropertyNode( consistentNode, classObj, entity, node, exportData );
      }

    /// <summary>
    /// Analyzes the ElementNode for property mappings and  writes them into exportData
    /// </summary>
    private static void AnalyzePropertyNode( IConsistentNode consistentNode, object classObj, IObjectBase entity, XmlNode mappingNode, ExportData exportData )
      {
      // An entry that resolves to null writes nothing.
      object value = ValueFromNode( consistentNode, classObj, entity, mappingNode );

      if( value == null )
        return;

      string propertyName;
      if( !XmlHelper.TryGetAttributeValue( mappingNode, XmlNames.MappingAttributeName, out propertyName ) )
        return;

      // Collected entries were selected by the MappingProperty element name, so this test passes
      // for all of them.
      if( mappingNode.Name == XmlNames.MappingProperty )
        {
        string exchangeEntityIdentifyingString;
        // The identifying flag is true whenever the entry has the ExchangeEntityIdentifying
        // attribute; its value is not read. Every property is written with the kind "Atomic".
        exportData.WriteProperty( propertyName, value, XmlHelper.TryGetAttributeValue( mappingNode, XmlNames.ExchangeEntityIdentifying, out exchangeEntityIdentifyingString ), "Atomic" );
        }
      }

    /// <summary>
    /// Gets the value from mapping node. According to rules in mapping xml (see MappingAccessType enum).
    /// </summary>
    /// <param name="entity">Entity of tree rooted accessor.</param>
    /// <returns>
    /// The mapped value, or null if no value is found
    /// </returns>
    static object ValueFromNode( IConsistentNode consistentNode, object classObj, IObjectBase entity, XmlNode mappingNode )
      {
      // no path? return nothing
      string path = mappingNode.InnerText.Trim();

      // InnerText joins the text of all descendant nodes, so the path also contains the text of
      // any child rules. An entry with no text yields null before any condition or default is
      // considered.
      if( string.IsNullOrEmpty( path ) )
        return null;

      object value = null;
      // get property name
      var propName = NavigateConsistentNodes.GetPropertyNameFromPath( path );

      // are there different specifications to be searched?
      XmlNodeList conditionedModNodes = mappingNode.SelectNodes( string.Format( "{0}[{1}[@{2}] and {3}]",
                                                                                XmlNames.MappingNodeRule,
                                                                                XmlNames.MappingNodeComparison,
                                                                                XmlNames.MappingAttributeExpected,
                                                                                XmlNames.MappingProperty ) );
      // Conditional rules are child rule nodes that contain both a comparison carrying an expected
      // attribute and a property. When any exist, they replace the access-type lookup entirely.
      if( conditionedModNodes.Count > 0 )
        {
        // The default attribute is the result when no rule matches.
        value = DefaultAttributeOfNode( mappingNode );

        foreach( XmlNode modNode in conditionedModNodes )
          {
          XmlNode leftSide = modNode.SelectSingleNode( XmlNames.MappingNodeComparison );
          // The comparison side is resolved recursively with the same inputs, and a null result
          // becomes an empty string.
          string comparisonValue = Convert.ToString( ValueFromNode( consistentNode, classObj, entity, leftSide ) );

          // The expected pattern is unanchored and matches anywhere in the value, so an expected
          // "1" matches "10". The first matching rule wins, and its property side is resolved
          // recursively, which may itself give null.
          Regex regex = new Regex( leftSide.Attributes[ XmlNames.MappingAttributeExpected ].Value );
          if( regex.IsMatch( comparisonValue ) )
            {
            XmlNode rightSide = modNode.SelectSingleNode( XmlNames.MappingProperty );
            value = ValueFromNode( consistentNode, classObj, entity, rightSide );
            break;
            }
          }
        }
      else
        {
        MappingAccessType accessType = AnalyzeAccessType( mappingNode );

        switch( accessType )
          {
          case MappingAccessType.Constant: // copy constatnt from configuration file
            value = path;
            break;

          // DataModel has no code of its own and falls through to the shared data model lookup.
          case MappingAccessType.DataModel: // gets data from ModelConfigData model using the ConsistentNode of classObj

          case MappingAccessType.DataModelRoot:
          case MappingAccessType.DataModelEnabled:
            // For DataModelRoot the lookup starts from the root of the given node; the other two
            // cases use the node as given.
            consistentNode = accessType == MappingAccessType.DataModelRoot ? ((IConsistentElement)consistentNode).Root as IConsistentNode : consistentNode;

            object tmpValue;
            // The final argument is true only for DataModelEnabled. A failed lookup falls back to
            // the default attribute, which may be null.
            value = NavigateConsistentNodes.TryGetConsistentValue( consistentNode, out tmpValue, path, accessType == MappingAccessType.DataModelEnabled ) ? tmpValue : DefaultAttributeOfNode( mappingNode );
            break;

          case MappingAccessType.Interface: // gets data from the interface object (data accessor or reflection)
            var access = classObj as Access;
            // An Access object is read through a typed data accessor named by the property name
            // taken from the path, and only when an entity is given. Any other object is walked by
            // reflection along the whole path.
            if( access != null )
              value = entity != null ? ValueFromAccess( access, propName, entity ) : null;
            else
              value = ValueFromObject( classObj, path );
            break;
          }
        }

      // Every value, including one chosen by a condition or taken from a default, passes through
      // the modification nodes of this entry.
      return ProcessModificationNodes( value, mappingNode );
      }

    /// <summary>
    /// Walks classObj along segments split at the first character of
    /// XmlNames.InterfacePathSeparator. For each segment the runtime type and then its base types
    /// are searched, because private members of a base class are not found through the derived
    /// type. A segment ending in "()" invokes a parameterless instance method; any other segment
    /// tries a property, then a field. Example: the segments Owner and GetName() read Owner, call
    /// GetName on it and return that result. A missing member or a null intermediate yields null.
    /// </summary>
    public static object ValueFromObject( object classObj, string path )
      {
      var pathParts = path.Split( XmlNames.InterfacePathSeparator[ 0 ] );

      for( int i = 0; i < pathParts.Length; i++ )
        {
        if( classObj == null )
          break;

        var currentType = classObj.GetType();
        object tmpValue = null;

        for( bool success = false; !success && (currentType != null); currentType = currentType.BaseType )
          {
          var pathName = pathParts[ i ];

          if( pathName.EndsWith( "()" ) )
            {
            MethodInfo methodInfo = currentType.GetMethod( pathName.Substring( 0, pathName.Length - 2 ), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );

            if( methodInfo != null )
              {
              success = true;
              tmpValue = methodInfo.Invoke( classObj, null );
              }
            }
          else
            {
            PropertyInfo propertyInfo = currentType.GetProperty( pathName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );

            if( propertyInfo != null )
              {
              success = true;
              tmpValue = propertyInfo.GetValue( classObj, null );
              }
            else
              {
              FieldInfo fieldInfo = currentType.GetField( pathName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
              if( fieldInfo != null )
                {
                success = true;
                tmpValue = fieldInfo.GetValue( classObj );
                }
              }
            }
          }

        // An intermediate result becomes the object for the next segment, and the result of the
        // last segment is returned directly.
        if( i < pathParts.Length - 1 )
          classObj = tmpValue;
        else
          return tmpValue;
        }

      return null;
      }

    /// <summary>
    /// Tries typed accessors in a fixed order (string, int, long, float, double, bool) and returns
    /// the first one found, formatting non-strings with ApplicationDataExporter.UsedCulture. A name
    /// with no accessor of these types yields an empty string, which is not null, so the property
    /// is still written.
    /// </summary>
    static string ValueFromAccess( Access access, string dataAccessorName, IObjectBase entity )
      {
      if( access == null || entity == null )
        throw new ArgumentNullException();

      IDataAccessor<string> stringAccessor = access.DataAspect.GetDataAccessor<string>( dataAccessorName );
      if( stringAccessor != null )
        return stringAccessor.GetValue( entity );

      IDataAccessor<int> intAccessor = access.DataAspect.GetDataAccessor<int>( dataAccessorName );
      if( intAccessor != null )
        return Convert.ToString( intAccessor.GetValue( entity ), ApplicationDataExporter.UsedCulture );

      IDataAccessor<long> longAccessor = access.DataAspect.GetDataAccessor<long>( dataAccessorName );
      if( longAccessor != null )
        return Convert.ToString( longAccessor.GetValue( entity ), ApplicationDataExporter.UsedCulture );

      IDataAccessor<float> floatAccessor = access.DataAspect.GetDataAccessor<float>( dataAccessorName );
      if( floatAccessor != null )
        return Convert.ToString( floatAccessor.GetValue( entity ), ApplicationDataExporter.UsedCulture );

      IDataAccessor<double> doubleAccessor = access.DataAspect.GetDataAccessor<double>( dataAccessorName );
      if( doubleAccessor != null )
        return Convert.ToString( doubleAccessor.GetValue( entity ), ApplicationDataExporter.UsedCulture );

      IDataAccessor<bool> boolAccessor = access.DataAspect.GetDataAccessor<bool>( dataAccessorName );
      if( boolAccessor != null )
        return Convert.ToString( boolAccessor.GetValue( entity ), ApplicationDataExporter.UsedCulture );

      return string.Empty;
      }

    /// <summary>
    /// Compares the access attribute exactly against four known names. A missing attribute or any
    /// other value maps to DataModel.
    /// </summary>
    static MappingAccessType AnalyzeAccessType( XmlNode mappingNode )
      {
      string accessString;
      if( XmlHelper.TryGetAttributeValue( mappingNode, XmlNames.MappingAttributeAccess, out accessString ) )
        {
        if( accessString == XmlNames.MappingAttributeAccessInterface )
          return MappingAccessType.Interface;
        if( accessString == XmlNames.MappingAttributeAccessConstant )
          return MappingAccessType.Constant;
        if( accessString == XmlNames.MappingAttributeAccessDataModelRoot )
          return MappingAccessType.DataModelRoot;
        if( accessString == XmlNames.MappingAttributeAccessDataModelEnabled )
          return MappingAccessType.DataModelEnabled;
        }

      return MappingAccessType.DataModel;
      }

    /// <summary>
    /// Returns the text of the default attribute, or null when the entry has none.
    /// </summary>
    static string DefaultAttributeOfNode( XmlNode mappingNode )
      {
      if( mappingNode.Attributes[ XmlNames.MappingAttributeDefault ] == null )
        return null;

      return mappingNode.Attributes[ XmlNames.MappingAttributeDefault ].Value;
      }

    /// <summary>
    /// Applies the entry's regex and calculate child nodes, in document order, to the string form
    /// of the value. Null stays null, and a list is processed element by element into a new
    /// List&lt;object&gt;. Without modification nodes the value is returned unchanged and
    /// unconverted; otherwise the result is always a string.
    /// </summary>
    static object ProcessModificationNodes( object value, XmlNode mappingNode )
      {
      if( value == null )
        return null;

      // Process list elements individually
      var valueList = value as IList;
      if( valueList != null )
        {
        var newList = new List<object>();
        foreach( var element in valueList )
          newList.Add( ProcessModificationNodes( element, mappingNode ) );

        return newList;
        }

      string currentValue = Convert.ToString( value, ApplicationDataExporter.UsedCulture );

      // Only modification nodes that have both of their required attributes are selected;
      // incomplete ones are ignored.
      XmlNodeList resourceModificationNodes = mappingNode.SelectNodes( string.Format( "{0}[@{1} and @{2}] | {3}[@{4} and @{5}]",
                                                                                       XmlNames.MappingNodeCalculate,
                                                                                       XmlNames.MappingAttributeAction,
                                                                                       XmlNames.MappingAttributeValue,
                                                                                       XmlNames.MappingNodeRegex,
                                                                                       XmlNames.MappingAttributeRegexPattern,
                                                                                       XmlNames.MappingAttributeRegexReplace ) );
      if( resourceModificationNodes == null || resourceModificationNodes.Count == 0 )
        return value;

      foreach( XmlNode modificationNode in resourceModificationNodes )
        {
        if( modificationNode.Name == XmlNames.MappingNodeRegex ) // regex
          {
          string pattern;
          string replace;
          XmlHelper.TryGetAttributeValue( modificationNode, XmlNames.MappingAttributeRegexPattern, out pattern );
          XmlHelper.TryGetAttributeValue( modificationNode, XmlNames.MappingAttributeRegexReplace, out replace );

          // An invalid pattern is reported to standard error and leaves the value unchanged for
          // this step; later steps still run.
          try
            {
            Regex regex = new Regex( pattern );
            currentValue = regex.Replace( currentValue, replace );
            }
          catch( Exception exception )
            {
            Console.Error.WriteLine( String.Format( Resources.RegularExpressionError, pattern, exception.Message ) );
            }
          }

        if( modificationNode.Name == XmlNames.MappingNodeCalculate ) // actor calculate
          {
          double dCurrentValue = Convert.ToDouble( currentValue, ApplicationDataExporter.UsedCulture );

          string action;
          string actionValue;
          XmlHelper.TryGetAttributeValue( modificationNode, XmlNames.MappingAttributeAction, out action );
          XmlHelper.TryGetAttributeValue( modificationNode, XmlNames.MappingAttributeValue, out actionValue );

          double dActionValue = Convert.ToDouble( actionValue, ApplicationDataExporter.UsedCulture );

          // Only "add" and "multiplicate" change the number; any other action leaves it as is, but
          // it is still reformatted. Example: "5" with add and value 0.5 becomes 5.5, formatted
          // with UsedCulture.
          switch( action )
            {
            case "add":
              dCurrentValue += dActionValue;
              break;

            case "multiplicate":
              dCurrentValue *= dActionValue;
              break;
            }

          currentValue = Convert.ToString( dCurrentValue, ApplicationDataExporter.UsedCulture );
          }
        }

      return currentValue;
      }

    #endregion mapping
    }
  }
