namespace torneTec.ConfigurationDesk.ApplicationDataExporter
  {
  #region ExportLevel

  /// <summary>
  /// Level of detail used when an entity is exported
  /// </summary>
  public enum ExportLevel
    {
    /// <summary>
    /// All writes the full entity. Reference, as used by the exporters, writes only a pointer to an
    /// entity already written elsewhere.
    /// </summary>
    All,
    Minimal,
    Identifying,
    Reference
    }

  #endregion

  #region ExportMode

  /// <summary>
  /// Kind of data to be exported
  /// </summary>
  enum ExportMode
    {
    /// <summary>
    /// Separates logical and electrical data from software data.
    /// </summary>
    LogicalElectrical,
    Software
    }

  #endregion
  }
