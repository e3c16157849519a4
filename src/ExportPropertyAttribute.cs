/*
 * Marks a property for export, records whether it identifies its entity, and optionally carries an
 * export name that defaults to the empty string. It can be applied once per property and is not
 * inherited by overriding properties.
 */
using System;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
	[AttributeUsageAttribute( AttributeTargets.Property, Inherited = false,AllowMultiple=false )]
	sealed class ExportPropertyAttribute : Attribute
	{
		readonly bool identifying;

		readonly string propertyName;

		public ExportPropertyAttribute()
		{
			identifying = false;
			propertyName = string.Empty;
		}

		public ExportPropertyAttribute( bool identifying )
		{
			this.identifying = identifying;
			propertyName = string.Empty;
		}

		public ExportPropertyAttribute( string propertyName, bool identifying )
		{
			this.identifying = identifying;
			this.propertyName = propertyName;
		}

		public string PropertyName
		{
			get { return propertyName; }
		}

		public bool Identifying
		{
			get { return identifying; }
		}
	}
}
