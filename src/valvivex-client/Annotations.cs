/*
 * Declares enums for a field's cardinality, a time span's unit, and a field's value kind.
 */
using System;

namespace valvivex
{
  public enum FieldContract
  {
    /// <summary>
    /// As the zero value, Optional is the default for an unset FieldContract.
    /// </summary>
    Optional = 0,
    Required = 1,
    Repeated = 2
  }
  public enum TimeSpanUnit
  {
    None,
    Millisecond,
    Second,
    Minute,
    Hour,
    Day
  }
  public enum FieldType
  {
    Double,
    Float,
    Int64,
    Int32,
    Sint64,
    Sint32,
    Uint64,
    Uint32,
    Boolean,
    String,
    Reference,
    Bytes,
    Colour,
    Embedded,
    Enumeration,
    ExtensionDictionary,
    Formula,
    ForeignRoot,
    Duration,
    DateTime
  }
}
