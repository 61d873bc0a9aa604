using System;
using System.Collections.Generic;
using System.Data;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Adds, finds and queries records of a local MDB database; see MDBAccessor.
    /// </summary>
    public interface IMDBAccessor
    {
        void AddRecord(string tableName, Dictionary<string, object> data);
        DataRow AddRecord(string tableName, Dictionary<string, object> data, string recordIdFieldName);
        DataRow FindRecord(string tableName, string keyFieldName, string keyValue);
        void CreateTable(string tableName, Dictionary<string, Type> schema);
        void DeleteTable(string tableName);
        bool IsConnected { get; }
        bool TableExists(string tableName);
    }
}
