using System.Linq;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
  {
  #region TCNames

  /// <summary>
  /// Format strings for the names and ids of generated exported items.
  /// </summary>
  static class TCNames
    {
    // Number with square brackets at the end is used for sorting in ConfigurationDesk
    public const string RunnableFunctionNameNumbered = "Runnable Function {0} [{1}]";
    /// <summary>
    /// Ids keep the bracketed number without spaces. Example: 1 and 2 give "RunnableFunction1[2]".
    /// </summary>
    public const string RunnableFunctionIdNumbered = "RunnableFunction{0}[{1}]";

    public const string SoftwareEventNameNumbered = "Software Event {0} [{1}]";
    public const string SoftwareEventName = "Software Event [{0}]";
    public const string SoftwareEventIdNumbered = "SWEvent{0}[{1}]";
    public const string SoftwareEventId = "SWEvent_{0}";

    public const string TimerEventNameNumbered = "Timer Event {0} [{1}]";
    public const string TimerEventName = "Timer Event [{0}]";
    public const string TimerEventIdNumbered = "TimerEvent{0}[{1}]";
    public const string TimerEventId = "TimerEvent{0}";

    public const string PeriodicTaskNameNumbered = "Periodic Task {0}";
    public const string PeriodicTaskIdNumbered = "PeriodicTask{0}";

    public const string TaskName = "Task [{0}]";
    public const string TaskId = "Task_{0}";
    }

  #endregion

  #region TaskDefSourceMode

  /// <summary>
  /// Where a task definition comes from.
  /// </summary>
  enum TaskDefSourceMode
    {
    /// <summary>
    /// Task source type is a link from task to a task of the model
    /// </summary>
    Model,
    /// <summary>
    /// Task source type is User_default means the function call is done by user function template block and not by a task definition or a handwritten code using the RSI API
    /// </summary>
    User_default
    }

  #endregion

  #region AccessPointType

  /// <summary>
  /// Access point type
  /// </summary>
  enum AccessPointType
    {
    /// <summary>
    /// Entry and Exit are the two real kinds, and Undefined is the fallback.
    /// </summary>
    Undefined,
    Entry,
    Exit
    }

  #endregion

  #region EventDefType

  /// <summary>
  /// Event type
  /// </summary>
  enum EventDefType
    {
    /// <summary>
    /// SW-Event
    /// </summary>
    SoftwareEvent,
    /// <summary>
    /// Timer-Event
    /// </summary>
    SystemTimerEvent
    }

  #endregion
  }
