/*
 * Marker attribute with no data, allowed only on properties.
 */
using System;

namespace Administration.Data.Utility
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelIgnoreAttribute : Attribute
    { }
}
