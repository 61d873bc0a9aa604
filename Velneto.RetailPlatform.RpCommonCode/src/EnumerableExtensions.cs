using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// This class provides static methods that are intended to act as extension methods (i.e., attached to the .NET framework implementations of
    /// IEnumerable and its derivatives, int its current incarnation;
    /// )
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Determines if the specified string-based list contains a string represented by item while optionally ignoring case.
        /// </summary>
        /// <param name="list">The list of strings to search.</param>
        /// <param name="item">The string to search for.</param>
        /// <param name="ignoreCase">True to ignore case when performing a case-insensitive comparison, false to perform a case-sensitive comparison.</param>
        /// <returns>Returns @c true of this list contains the string, @c false otherwise.</returns>
        public static bool Contains( this IEnumerable<string> list, string item, bool ignoreCase )
        {
            if ( list == null )
            {
                return false;
            }

            foreach ( string s in list )
            {
                if ( 0 == String.Compare( s, item, ignoreCase ) )
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Convert an IEnumerable to a printable string.
        /// </summary>
        /// <typeparam name="T">The type of thingie to stringify.</typeparam>
        /// <param name="list">The list to convert</param>
        /// <returns>A printable presentation of the input list.</returns>
        public static string ToReadableString<T>(this IEnumerable<T> list)
        {
            if (null == list)
            {
                return "null";
            }
            
            string lstring = "";
            foreach (T t in list)
            {
                lstring += string.Format("{0},", t == null ? "<null>" : t.ToString());
            }
            
            return "<" + lstring.Substring(0, lstring.Length == 0 ? 0 : lstring.Length - 1) + ">";
        }
        
        /// <summary>
        /// Convert an IEnumerable to a string to use in an SQL "IN" clause.
        /// </summary>
        /// <typeparam name="T">The type of thingie to stringify.</typeparam>
        /// <param name="list">The list to convert</param>
        /// <returns>Returns a string copy of the input list prepared for use in SQL "IN" clause.</returns>
        /// We assume that the IEnumerable is not null and that it has at least one element.
        public static string ToSQLSelectInClause<T>(this IEnumerable<T> list)
        {
            if ( IsNullOrEmpty( list ) )
            {
                throw new ArgumentException("this list must be non-null and have at least one element");
            }
            string lstring = "";
            foreach (T t in list)
            {
                if (t != null)
                {
                    lstring += string.Format("'{0}',", t.ToString().Replace("'", "''"));
                }
            }
            if ( lstring.Length == 0 )
            {
                throw new ArgumentException("this list must have at least one non-null element");
            }
            return "IN (" + lstring.Substring(0, lstring.Length == 0 ? 0 : lstring.Length - 1) + ")";
        }

        /// <summary>
        /// This method returns a boolean value indicating whether or not the IEnumerable<T> in the 1st parameter is null or empty.
        /// </summary>
        /// <typeparam name="T">The type of the generic IEnumerable parameter in the 1st parameter.</typeparam>
        /// <param name="list">A reference to the IEnumerable<T> object that should be examined.  It can be null, and an empty
        /// list is considered to be an empty list, not list with at least one item.</param>
        /// <returns>True if the object reference to the IEnumerable<T> interface is null or empty. False otherwise.</returns>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> list)
        {
            return (( null == list ) || ( !( list.Count() > 0  ) ));
        }

        /// <summary>
        /// An implementation of the @c PopAt function for C# List lists
        /// </summary>
        /// <typeparam name="T">The type of thingie in the list to manipulate.</typeparam>
        /// <param name="list">The list to modify.</param>
        /// <param name="index">The index to remove from the list.</param>
        /// <returns>the thingie we removed from the list</returns>
        public static T PopAt<T>(this List<T> list, int index)
        {
            T retval = list[index];
            list.RemoveAt(index);
            return retval;
        }
    }
}
