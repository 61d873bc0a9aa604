using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using Velneto.RetailPlatform.Config;

namespace Velneto.RetailPlatform.RpCommonCode 
{
	/// <summary>
	/// This class is used to add, delete, query records on an MDB database.  The main purpose is to have an interface to manage
	/// local record attributes.  This is similar to the DBAccessor class that provides methods for the SQL database to manage
	/// MS SQL database items.
	/// </summary>
	public class MDBAccessor : IMDBAccessor, IDisposable
    {
        #region Properties
        /// <summary>
        /// The prefix to use when generating the connection string.
        /// </summary>
        public const string CONNECTION_STRING_PREFIX = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";

        /// <summary>
        /// This property is a reference used to obtain the connection to the MDB database for read/write operations.
        /// </summary>
        private OleDbConnection Connection { get; set; }
        #endregion Properties

        #region Constructors
        /// <summary>
		/// Constructor for MDBAccessor.  This enables the developer to specify a filename of a MS-Access Database (MDB) file
		/// so that recordsin the stand-alone database can be managed.  This assumes that the MDB table and schema already exists
		/// and that the table name used for operations on the loaded database does indeed exist.  This class will not scan the
		/// MDB database table schema.  The file may be specified as fully-qualified ( c:\foo\bar.mdb ), or simply as a file name, 
		/// ( bar.mdb ) where this class will use the Velneto.RetailPlatform.Config.PathAccessor's current directory to access the file.
		/// </summary>
		/// <param name="filename">
		/// A referenece to the string object containing the MDB filename to manage.  If the full path is not specified, 
		/// the class will use the Velneto.RetailPlatform.Config.PathAccessor's current directory to access the file.
		/// </param>
		public MDBAccessor( string filename )
		{
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }

            string actualDBFilename = PathAccessor.Qualify( filename );

            if ( !File.Exists( actualDBFilename ) )
            {
                throw new ArgumentException( string.Format( "Filename specified ({0}) does not exist!", filename ), "filename" );
            }

            // connect to it
			// Set up the connection ...
			Connection = new OleDbConnection( CONNECTION_STRING_PREFIX + actualDBFilename );
            Connection.Open();
        }
        #endregion Constructors

        #region Public Methods
        /// <summary>
        /// Implementation of IDisposable.Dispose() that will perform the transformation of resources to a disposed state.
        /// </summary>
        public void Dispose()
        {
            Connection.Dispose();
        }

        /// <summary>
        /// This method adds a new record to table in the loaded database.  The fields and their contents must be formatted correctly.
        /// There is no automatic database type to field name type validation at this point.
        /// </summary>
        /// <param name="tableName">
        /// A reference to the name of the table in the MDB database that will be the target of the record add.
        /// </param>
        /// <param name="data">
        /// A reference to a Dictionary<String, Object> object containing the name/value pairs that reprsent the fields and their
        /// corresponding values.  Caution should be used w/respect to arrays of bytes as objects.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// If the tableName or data parameters are null, an ArgumentNullException will be thrown.
        /// </exception>
        public void AddRecord( string tableName, Dictionary<string, object> data )
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (tableName == null)
            {
                throw new ArgumentNullException("tableName");
            }

            if (!TableExists(tableName))
            {
                throw new ArgumentException(string.Format("Table [{0}] does not exist.", tableName), "tableName");
            }

            string sql_fields = "";
			string sql_values = "";
			
			List<OleDbParameter> parameter_list = new List<OleDbParameter>();

			// For all of the key/values,
			// for all of the .values (as they are the real data)
            foreach ( KeyValuePair<string,object> pair in data )
            {
                // look at the value, if it's null, then we want to exclude the
                // item from being added.
                if ( pair.Value != null )
                {
                    sql_fields += String.Format( "[{0}],", pair.Key );
                    sql_values += "?,";

                    parameter_list.Add( new OleDbParameter( "?", pair.Value ) );
                }
            }

			// xxx prune the trailing commas
			if (sql_fields.Length >= 1)
			{
				sql_fields = sql_fields.Substring( 0, sql_fields.Length - 1 );
			}
			
			if (sql_values.Length >= 1)
			{
				sql_values = sql_values.Substring( 0, sql_values.Length - 1 );
			}

			// Then we need to execute an 'insert':
			using (OleDbCommand insert_cmd = new OleDbCommand (
			    string.Format ("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName, sql_fields, sql_values), this.Connection))
			{
				insert_cmd.Parameters.AddRange (parameter_list.ToArray ());
				// well, at least let the exception propagate upwards.
				try
				{
					insert_cmd.ExecuteNonQuery ();
				}
				catch ( Exception exc )
				{
					throw exc;	
				}
			}
        }
        /// <summary>
        /// This methos adds a record to the database and returns the data row values for the newly added record.  A subsequent query is performed to get the
        /// newly added record and return it.
        /// </summary>
        /// <param name="tableName">
        /// A reference to the name of the database table to target with the add record and subsequent return query.
        /// </param>
        /// <param name="data">
        /// A reference to the Dictionary<String,Object> object containing the fields and their corresponding values to add to the target table.
        /// </param>
        /// <param name="recordIdFieldName">
        /// The primary keyfield name for the table.  This is used to create the order by clause for the subsequent sqlselect to get the newly added record and return
        /// it.
        /// </param>
        /// <returns>
        /// A reference to the DataRow object that represents the newly added record within the target table.
        /// </returns>
        public DataRow AddRecord( string tableName, Dictionary<string, object> data, string recordIdFieldName )
        {
            AddRecord( tableName, data );
            using (OleDbDataAdapter dataAdapter = new OleDbDataAdapter())
            {
                DataSet tempDataSet = new DataSet();

                // Note: The ORDER BY [" + recordIdFieldName + "] DESC - must be enclosed in double quotes to handle
                //  use of non-uniqured record Ids (such as for Arizona)
                dataAdapter.SelectCommand =
                    new OleDbCommand(string.Format("SELECT * FROM [{0}] ORDER BY [{1}] DESC", tableName, recordIdFieldName), Connection);
                dataAdapter.Fill(tempDataSet);

                return tempDataSet.Tables[0].AsEnumerable().FirstOrDefault();
            }
        }

        /// <summary>
        /// This method locates a record within the targe database and returns it as a DataRow object.
        /// </summary>
        /// <param name="tableName">
        /// A reference to the string object containing the name of the MDB database table that will be the target of the record find.
        /// </param>
        /// <param name="keyFieldName">
        /// A reference to the string object containing the name of the field to perform the select operation on (i.e., the "WHERE" clause).
        /// </param>
        /// <param name="keyValue">
        /// A reference to the string object containing the value to seek for the select opertation.  (i.e., "WHERE keyFieldName = keyValue"), where keyValue
        /// would represent this field.
        /// </param>
        /// <returns>
        /// A reference to the DataRow object that represents the record from the target database that was sought for the criteria specified.
        /// </returns>
        public DataRow FindRecord( string tableName, string keyFieldName, string keyValue )
        {
            using (OleDbDataAdapter dataAdapter = new OleDbDataAdapter())
            {
                DataSet tempDataSet = new DataSet();

                // Note: The ORDER BY [" + keyFieldName + "] DESC - must be enclosed in double quotes to handle
                //  use of non-uniqured record Ids (such as for Arizona)
                dataAdapter.SelectCommand =
                    new OleDbCommand( string.Format( "SELECT * FROM [{0}] WHERE [{1}] = ? ORDER BY [{1}] DESC", tableName, keyFieldName ), 
                        Connection);
                dataAdapter.SelectCommand.Parameters.AddWithValue( "?", keyValue ?? string.Empty );
                dataAdapter.Fill(tempDataSet);

                return tempDataSet.Tables[0].AsEnumerable().FirstOrDefault();
            }
        }

        /// <summary>
        /// Creates a table with the specified table name with the fields defined in the dictionary.
        /// </summary>
        /// <param name="tableName">The name of the table to create.</param>
        /// <param name="schema">Field names and their .NET types; see @ref TypeExtensions.ToSQLFieldTypeString().</param>
        public void CreateTable( string tableName, Dictionary<string, Type> schema )
        {
            if ( schema == null )
            {
                throw new ArgumentNullException( "schema" );
            }

            if ( tableName == null )
            {
                throw new ArgumentNullException( "tableName" );
            }

            if ( TableExists( tableName ) )
            {
                throw new ArgumentException( string.Format( "Table [{0}] already exists.", tableName ), "tableName" );
            }

            string sql_fields = "";

            // For all of the key/values,
            // for all of the .values (as they are the real data)
            foreach ( KeyValuePair<string, Type> pair in schema )
            {
                sql_fields += String.Format( "[{0}] {1},", pair.Key, pair.Value.ToSQLFieldTypeString() );
            }

            // xxx prune the trailing commas
            if ( sql_fields.Length >= 1 )
            {
                sql_fields = sql_fields.Substring( 0, sql_fields.Length - 1 );
            }

            if ( !this.TableExists( tableName ) )
            {
                // finally do the background
                using ( OleDbCommand create_cmd = new OleDbCommand(
                    string.Format( "CREATE TABLE [{0}] ({1})", tableName, sql_fields ), this.Connection ) )
                {
                    // just let the exception fly
                    create_cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes the specified table.
        /// </summary>
        /// <param name="tableName">The table to delete.</param>
        public void DeleteTable( string tableName )
        {
            if ( tableName == null )
            {
                throw new ArgumentNullException( "tableName" );
            }

            using ( OleDbCommand drop_cmd = new OleDbCommand(
                string.Format( "DROP TABLE [{0}]", tableName ), this.Connection ) )
            {
                // just let the exception fly
                drop_cmd.ExecuteNonQuery();
            }
        }
        #endregion Public Methods

        #region Properties

        /// <summary>
        /// This method returns a boolean value indicating whether or not the object is connected to a database and ready for operations.
        /// </summary>
        /// <returns>True if the object is connected and ready for operations.  False otherwise.</returns>
        public bool IsConnected
        {
            get 
            {
                return Connection.State != ConnectionState.Closed;
            }
        }

        /// <summary>
        /// Determines if the table exists or not.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns>true if the table exists, false if it does not.</returns>
        /// <remarks>
        /// all this does is return a list of the tables and search through it.
        /// </remarks>
        public bool TableExists (string tableName)
        {
            DataTable tableList = this.Connection.GetSchema ("Tables");

            bool table_exists = false;

            foreach (DataRow row in tableList.Rows)
            {
                if ((string) row["TABLE_NAME"] == tableName)
                {
                    table_exists = true;
                    break;
                }
            }

            return table_exists;
        }
        #endregion Properties
    }
}
