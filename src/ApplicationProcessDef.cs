/*
 * Builds the exported description of an application process from a model. The name comes from the
 * model cast to Subsystem. A fresh placeholder implementation package is created, along with empty
 * lists for function blocks, assigned task references and process options.
 */
using System;
using System.Collections.Generic;
using torneTec.HostCoreServer.ModelSupport;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    class ApplicationProcessDef
    {
        [ExportProperty( true )]
        public string Name { get; private set; }

        public ImplementationPackageDef ImplementationPackage { get; private set; }
        public IList<FunctionBlockRef> FunctionBlocks { get; private set; }
        public ImplementationPackageDef ReferencedComponent { get; set; }
        public List<TaskRef> AssignedTaskRefs { get; private set; }
        public List<object> AssignedApplicationProcessOptions { get; private set; }

        public ApplicationProcessDef( torneTec.HostCoreServer.ModelSupport.Model model )
        {
            this.AssignedTaskRefs = new List<TaskRef>();
            this.AssignedApplicationProcessOptions = new List<object>();
            Name = ( (Subsystem)model ).Name;
            // Guid.NewGuid gives a different Id on every construction, so exporting the same model
            // twice yields different package ids.
            ImplementationPackage = new ImplementationPackageDef() { Name = "UserDefined Elements", Id = Guid.NewGuid().ToString(), ComponentType = "User default", ExternalSourceUrl = "", IsRecreatable = "False" };
            FunctionBlocks = new List<FunctionBlockRef>();
        }


    }
}
