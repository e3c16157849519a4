/*
 * Writes the application processes found by a TaskConfigurationAnalizer into an ExportData stream
 * as nested relations and entities. The static Export entry point wraps both collaborators in a
 * short-lived instance. DoExport then walks the analyzed configurations and hands each process to
 * WriteApplicationProcess, which writes its implementation package, function blocks, referenced
 * component, task refs and options. Every StartRelation is paired with an EndRelation and every
 * StartEntity with an EndEntity, so the nesting in ExportData follows the call nesting. The
 * detailed contents of an entity are written only when StartEntity returns true.
 */
using System.Linq;
using torneTec.ConfigurationDesk.ApplicationDataExporter.Properties;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
  {
  /// <summary>
  /// Holds no state beyond the two references given to Export, and a new instance is created for
  /// each call.
  /// </summary>
  class ApplicationProcessesExport
    {
    #region fields

    /// <summary>
    /// Shared output sink that every write method appends to, so the order of calls here is the
    /// order of the written nesting.
    /// </summary>
    ExportData ExportData;
    TaskConfigurationAnalizer taskConfigAnalizer;

    #endregion

    #region constructor

    /// <summary>
    /// Private, so instances are created only through Export.
    /// </summary>
    ApplicationProcessesExport( ExportData exportData, TaskConfigurationAnalizer taskConfigAnalizer )
      {
      ExportData = exportData;
      this.taskConfigAnalizer = taskConfigAnalizer;
      }

    #endregion

    #region methods

    /// <summary>
    /// Exports all (if existent) application processes of a task configuration ...
    /// </summary>
    public static void Export( ExportData exportData, TaskConfigurationAnalizer taskConfigAnalizer )
      {
      ApplicationProcessesExport appProcExport = new ApplicationProcessesExport( exportData, taskConfigAnalizer );
      appProcExport.DoExport();
      }


      /// <summary>
      /// Do the export
      /// </summary>
    void DoExport()
      {
      // is there any application process defined?
      if( taskConfigAnalizer.AnalizedConfigurations.Any( cfg => cfg.ApplicationProcess != null ) )
        {
        // The relation is opened only when at least one configuration has a process, so no empty
        // relation is written when none do.
        ExportData.StartRelation( XmlNames.ExchangeRelationNameToApplicationProcesses );

        // call method for all configurations with an application process ...
        foreach( AnalizedConfiguration cfg in taskConfigAnalizer.AnalizedConfigurations.Where( c => c.ApplicationProcess != null ) )
          WriteApplicationProcess( cfg.ApplicationProcess );

        ExportData.EndRelation();
        }
      }

    /// <summary>
    /// Write a specific application process to the file using exportData ...
    /// </summary>
    void WriteApplicationProcess( ApplicationProcessDef proc )
      {
      // When StartEntity returns false the process contents are skipped. EndEntity at the end of
      // the method still runs, so the start and end calls stay paired.
      if( ExportData.StartEntity(
            XmlNames.ExchangeEntityTypeApplicationProcess,
            proc,
            ExportLevel.All ) )
        {
        ExportData.WriteAttributedProperties( proc );

        // export the implementation package
        if( proc.ImplementationPackage != null )
          WriteImplementationPackage( proc.ImplementationPackage );

        // export the function blocks
        if( proc.FunctionBlocks.Any() )
          {
          // WriteFunctionBlock opens a separate AssignedExecutableApplicationComponents relation
          // for each block, the same relation name the implementation package uses.
          foreach( var fb in proc.FunctionBlocks )
            {
            WriteFunctionBlock( fb );
            }
          }

        // export the referenced components
        if( proc.ReferencedComponent != null )
          {
          ExportData.StartRelation( XmlNames.ExchangeRelationNameToReferencedComponents );
          // The component is written at Reference level with an empty entity type name, so it
          // points to the component rather than repeating its contents.
          ExportData.StartEntity( "", proc.ReferencedComponent, ExportLevel.Reference );
          ExportData.EndEntity();
          ExportData.EndRelation();
          }

        // assigned task refs
        if( proc.AssignedTaskRefs.Any() )
          {
          ExportData.StartRelation( XmlNames.ExchangeRelationNameToAssignedTaskRefs );
          foreach( var taskRef in proc.AssignedTaskRefs )
            WriteTaskRef( taskRef );
          ExportData.EndRelation();
          }

        // assigned application process options
        if( proc.AssignedApplicationProcessOptions.Any() )
          {
          // Options are handled as plain objects, and each is written only as a reference.
          ExportData.StartRelation( XmlNames.ExchangeRelationNameToAssignedApplicationProcessOptions );
          foreach( object appProcOption in proc.AssignedApplicationProcessOptions )
            {
            ExportData.StartEntity( "", appProcOption, ExportLevel.Reference );
            ExportData.EndEntity();
            }
          ExportData.EndRelation();
          }
        }

      ExportData.EndEntity( proc );
      }

    /// <summary>
    /// Wraps the package in its own relation. Its events, component functions and tasks are
    /// delegated to the static writers of TaskConfigurationExport, each called only for a non-empty
    /// collection.
    /// </summary>
    void WriteImplementationPackage( ImplementationPackageDef implPackage )
      {

      ExportData.StartRelation( XmlNames.ExchangeRelationNameToAssignedExecutableApplicationComponents );

      if( ExportData.StartEntity(
            XmlNames.ExchangeEntityTypeImplementationPackage,
            implPackage,
            ExportLevel.All ) )
        {
        ExportData.WriteAttributedProperties( implPackage );

        // provided events
        if( implPackage.ProvidedEvents.Any() )
          TaskConfigurationExport.WriteEvents( ExportData, implPackage.ProvidedEvents );

        // provided component functions
        if( implPackage.ProvidedComponentFunctions.Any() )
          TaskConfigurationExport.WriteComponentFunctions( ExportData, implPackage.ProvidedComponentFunctions );

        // export provided task sources
        if( implPackage.ProvidedTasks.Any() )
          TaskConfigurationExport.WriteTasks( ExportData, implPackage.ProvidedTasks, XmlNames.ExchangeRelationNameToProvidedTasks );
        }
      ExportData.EndEntity( implPackage );


      ExportData.EndRelation();
      }

    void WriteFunctionBlock( FunctionBlockRef functionBlockReference )
      {

      ExportData.StartRelation( XmlNames.ExchangeRelationNameToAssignedExecutableApplicationComponents );

      // The entity is keyed on the referenced block, while its attributed properties and provided
      // items are read from the reference object itself.
      if( ExportData.StartEntity(
            XmlNames.ExchangeEntityTypeFunctionBlock,
            functionBlockReference.ReferencedBlock,
            ExportLevel.All ) )
        {
        ExportData.WriteAttributedProperties( functionBlockReference );

        // provided events
        if( functionBlockReference.ProvidedEvents.Any() )
          TaskConfigurationExport.WriteEvents( ExportData, functionBlockReference.ProvidedEvents );

        // provided component functions
        if( functionBlockReference.ProvidedComponentFunctions.Any() )
          TaskConfigurationExport.WriteComponentFunctions( ExportData, functionBlockReference.ProvidedComponentFunctions );

        // export provided task sources
        if( functionBlockReference.ProvidedTasks.Any() )
          TaskConfigurationExport.WriteTasks( ExportData, functionBlockReference.ProvidedTasks, XmlNames.ExchangeRelationNameToProvidedTasks );

        // export provided task groups
        if(functionBlockReference.ProvidedTaskGroups.Any())
          TaskConfigurationExport.WriteTaskGroups( ExportData, functionBlockReference.ProvidedTaskGroups );

        }
      ExportData.EndEntity();

      ExportData.EndRelation();
      }

    /// <summary>
    /// Writes one task reference with its provider, plus its assigned event and component function
    /// references when they are set.
    /// </summary>
    void WriteTaskRef( TaskRef taskRef )
      {
      if( ExportData.StartEntity(
            XmlNames.ExchangeEntityTypeTaskRef,
            taskRef,
            ExportLevel.All ) )
        {
        ExportData.WriteAttributedProperties( taskRef );

        // provider => e.g. implementation package or function block
        ExportData.StartRelation( XmlNames.ExchangeRelationNameToProviders );
        // The provider is always written, as a reference entity with an empty type name.
        ExportData.StartEntity( "", taskRef.Provider, ExportLevel.Reference );
        ExportData.EndEntity();
        ExportData.EndRelation();

        if( taskRef.AssignedEventRef != null )
          {
          ExportData.StartRelation( XmlNames.ExchangeRelationNameToAssignedEventRefs );
          // The assigned event ref is exported through its Provider, not through the ref object
          // itself. The component function ref below is handled the same way.
          ExportData.StartEntity( "", taskRef.AssignedEventRef.Provider, ExportLevel.Reference );
          ExportData.EndEntity();
          ExportData.EndRelation();
          }

        if( taskRef.AssignedComponentFunctionRef != null )
          {
          ExportData.StartRelation( XmlNames.ExchangeRelationNameToAssignedComponentFunctionRefs );
          ExportData.StartEntity( "", taskRef.AssignedComponentFunctionRef.Provider, ExportLevel.Reference );
          ExportData.EndEntity();
          ExportData.EndRelation();
          }
        }

      ExportData.EndEntity( taskRef );
      }
    #endregion
    }
  }
