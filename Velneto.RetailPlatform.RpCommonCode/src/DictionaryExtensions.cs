using System.Collections.Generic;
using System.Text;
using Velneto.RetailPlatform.RpCommonCode;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Provides extension methods that are intended to act as extensions to .NET frameworks implementations of Dictionary<K,V>.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Creates a string from the specified dictionary, where the values are inserted, in random order, into the string, in this 
        /// form: key=value,key=value,...,key=value
        /// </summary>
        /// <typeparam name="K">The types of the keys within the dictionary, presumably strings.</typeparam>
        /// <typeparam name="V">The types of the values within the dictionary, presumably scalar values convertible with ToString.</typeparam>
        /// <param name="dictionary">The source of the data.</param>
        /// <returns>Returns a random-order string that contains all keys and values from dictionary.</returns>
        public static string ToReadableString<K, V>(this Dictionary<K, V> dictionary)
        {
            StringBuilder sb = new StringBuilder();
            
            foreach (KeyValuePair<K, V> kvp in dictionary)
            {
                sb.AppendFormat("{0}{1}={2}", sb.Length > 0 ? "," : "", kvp.Key.ToString(), kvp.Value == null ? "<null>" : kvp.Value.ToString());
            }
            
            return sb.ToString();
        }
    }
}
