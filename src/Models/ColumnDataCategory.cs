/*
 * Coarse categories for a column's data type, with Other as the zero default.
 */
namespace DalmeBex.Models;

public enum ColumnDataCategory { Other, Text, Numeric, DateTime, Binary, Boolean }
