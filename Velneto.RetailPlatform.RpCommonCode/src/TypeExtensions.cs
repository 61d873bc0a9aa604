using System;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// This class provides static methods that are intended to act as extension methods (i.e., attached to the .NET framework implementations of
    /// Type and its derivatives;
    /// )
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Used to map supported .NET framework types to SQL types for creating SQL-based tables. 
        /// </summary>
        /// <param name="type">The .NET framework type to map to the SQL type that will be returned by this function.</param>
        /// <returns>Returns a a string that defines the type of SQL field needed to hold values as defined in <param name="type"></param>. For example, for typeof(string), this
        /// function will return SQL type nvarchar with a size of 255.</returns>
        /// <exception cref="NotSupportedException">Thrown when the specified .NET framework type is not supported by this function.</exception>
        public static string ToSQLFieldTypeString(this Type type)
        {
            // Only exact type matches are mapped. Derived types and enums, even int-based ones,
            // fall through to the exception. A null type also falls through, because an extension
            // method can be called on null.
            if (type == typeof(string))
            {
                // Every string maps to 255 characters, whatever the length of the values it will
                // hold.
                return "nvarchar (255)"; 
            }
            
            // The nullable and non-nullable forms give the same text, so the result says nothing
            // about whether the column allows NULL.
            if (type == typeof(int) || type == typeof(int?))
            {
                return "int";
            }
            
            // Single-precision values also get SQL float, which without a size is the 8-byte type.
            if (type == typeof(float) || type == typeof(float?))
            {
                return "float";
            }
            
            if (type == typeof(double) || type == typeof(double?))
            {
                return "float";
            }
            
            if (type == typeof(bool) || type == typeof(bool?))
            {
                return "bit";
            }
            
            if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                return "datetime";
            }
            
            // Anything else, such as long, decimal or Guid, ends up here.
            throw new NotSupportedException(string.Format("The type ({0}) is not supported for dynamically creating the SQL field type string.",
                type != null ? type.ToString() : "<null>"));
        }
    }
}
