using System.Collections.Generic;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// A utility class used for wrapping MDB record data (a dictionary of field names and their corresponding values) allowing the override
    /// of Equals so that instances of this class may be stored in hashtables.
    /// </summary>
    public class MDBRecordData : Dictionary<string, object>
    {
        #region Public Methods

        /// <summary>
        /// Overrides the default implementation of Equals..
        /// </summary>
        /// <param name="obj">See @c Object.Equals().</param>
        /// <returns>Returns @c true if this and obj are equal, @c false otherwise.</returns>
        public override bool Equals( object obj )
        {
            MDBRecordData other = obj as MDBRecordData;
            
            if ( other == null || other.Count != this.Count ) 
            {
                return false;
            }
            
            foreach ( string key in this.Keys )
            {
                if ( !other.ContainsKey( key ) )
                {
                    return false;
                }

                if ( this[key] != null || other[key] != null )
                {
                    if ( this[ key ] == null || !this[ key ].Equals( other[ key ] ) )
                    {
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Overrides the default implementation of GetHashCode.
        /// </summary>
        /// <returns>Returns a hash of this object, suitable for storage in hashtables.</returns>
        public override int GetHashCode()
        {
            int hash = this.Count;

            // Summed per entry, so equal dictionaries hash alike whatever their order.
            foreach ( KeyValuePair<string, object> pair in this )
            {
                hash += pair.Key.GetHashCode() * 31 + ( pair.Value != null ? pair.Value.GetHashCode() : 0 );
            }

            return hash;
        }
        #endregion Public Methods
    }
}
