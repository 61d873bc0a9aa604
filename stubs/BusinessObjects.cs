// Stand-in for Velneto.RetailPlatform.BusinessObjects, the order database and its business-object
// layer, replaced over System.Data: the order database is an XML DataSet file with its schema, its
// path the setting BusinessObjects OrderDatabase. Each table has a primary key, which is a row's Id;
// a row's fields are read by name, case-insensitively, null where the column or the value is absent.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Velneto.RetailPlatform.Config;

namespace Velneto.RetailPlatform.BusinessObjects
{
    public enum CompletionStatus
    {
        NotStarted = 0,
        InProgress = 1,
        Aborted = 2,
        Canceled = 3,
        Completed = 4
    }

    [Flags]
    public enum ProductInputFlags
    {
        PartOfSlideShow = 0x1,
        BRILLIANT_DIRECT = 0x2,
        BRILLIANT_INDIRECT = 0x4
    }

    public interface IBusinessObj
    {
        object Id { get; }
    }

    /// <summary>
    /// One row of a table; Name is the table's.
    /// </summary>
    public interface IRow : IBusinessObj, IDisposable
    {
        object this[string field] { get; }
        string Name { get; }
        object GetChild(string name);
    }

    public interface IRowCollectionBase
    {
        int RowCount { get; }
        IRow this[int index] { get; }
    }

    /// <summary>
    /// Products of an order.
    /// </summary>
    public interface IProductCollection : IRowCollectionBase
    {
        /// <summary>
        /// The collection's rows that match a DataTable filter, in the sort order given.
        /// </summary>
        IRow[] FindRows(string filter, string sort);
    }

    /// <summary>
    /// The inputs of a product: its rows of ImageNode, ProductInput and LicensedContentProductInput,
    /// in the order of their Sequence.
    /// </summary>
    public interface IProductInputCollection : IRowCollectionBase
    {
        bool IsGetAllRowsCollection { get; }
        IRow[] FindRows();

        /// <summary>
        /// With reload, the database file is read again into the same rows first.
        /// </summary>
        IRow[] GetRows(bool reload);
    }

    public interface IBOFactory
    {
        /// <summary>
        /// The row of table name with that Id; throws when there is none.
        /// </summary>
        object GetBO(string name, int id);
    }

    /// <summary>
    /// The order database file, loaded once per process and shared by all its rows.
    /// </summary>
    internal class OrderDatabase
    {
        private static readonly Dictionary<string, OrderDatabase> s_open = new Dictionary<string, OrderDatabase>();

        private readonly string _path;
        internal readonly DataSet Data = new DataSet();

        private OrderDatabase(string path)
        {
            _path = path;
            Data.ReadXml(path, XmlReadMode.ReadSchema);
        }

        internal static OrderDatabase Open()
        {
            string path = PathAccessor.Qualify(Cfg.GetString("BusinessObjects", "OrderDatabase"));
            lock (s_open)
            {
                OrderDatabase database;
                if (!s_open.TryGetValue(path, out database))
                {
                    database = new OrderDatabase(path);
                    s_open[path] = database;
                }
                return database;
            }
        }

        /// <summary>
        /// Reads the file again; rows with the same key take the file's values.
        /// </summary>
        internal void Reload()
        {
            DataSet fresh = new DataSet();
            fresh.ReadXml(_path, XmlReadMode.ReadSchema);
            lock (Data)
            {
                Data.Merge(fresh, false);
                Data.AcceptChanges();
            }
        }

        /// <summary>
        /// The data rows as rows of this database.
        /// </summary>
        internal IRow[] Rows(IEnumerable<DataRow> rows)
        {
            return rows.Select(row => (IRow)new Row(this, row)).ToArray();
        }

        internal void Save()
        {
            lock (Data)
            {
                string temporary = _path + ".tmp";
                Data.WriteXml(temporary, XmlWriteMode.WriteSchema);
                File.Copy(temporary, _path, true);
                File.Delete(temporary);
            }
        }
    }

    internal class Row : IRow
    {
        internal readonly DataRow Data;
        internal readonly OrderDatabase Database;

        internal Row(OrderDatabase database, DataRow data)
        {
            Database = database;
            Data = data;
        }

        public object this[string field]
        {
            get
            {
                lock (Database.Data)
                {
                    if (!Data.Table.Columns.Contains(field))
                    {
                        return null;
                    }
                    object value = Data[field];
                    return value is DBNull ? null : value;
                }
            }
        }

        public string Name
        {
            get { return Data.Table.TableName; }
        }

        public object Id
        {
            get { return Data[Data.Table.PrimaryKey[0]]; }
        }

        /// <summary>
        /// The rows of the relation of that name.
        /// </summary>
        public object GetChild(string name)
        {
            lock (Database.Data)
            {
                return new RowCollection(Database.Rows(Data.GetChildRows(name)));
            }
        }

        internal void SetField(string field, object value)
        {
            lock (Database.Data)
            {
                Data[field] = value ?? DBNull.Value;
            }
            Database.Save();
        }

        public void Dispose()
        {
        }
    }

    internal class RowCollection : IRowCollectionBase
    {
        protected IRow[] _rows;

        internal RowCollection(IRow[] rows)
        {
            _rows = rows;
        }

        public int RowCount
        {
            get { return _rows.Length; }
        }

        public IRow this[int index]
        {
            get { return _rows[index]; }
        }
    }

    internal class ProductCollection : RowCollection, IProductCollection
    {
        private readonly OrderDatabase _database;

        internal ProductCollection(OrderDatabase database, IRow[] rows)
            : base(rows)
        {
            _database = database;
        }

        public IRow[] FindRows(string filter, string sort)
        {
            lock (_database.Data)
            {
                HashSet<DataRow> mine = new HashSet<DataRow>(_rows.Select(row => ((Row)row).Data));
                return _database.Rows(_database.Data.Tables["Product"].Select(filter, sort).Where(mine.Contains));
            }
        }
    }

    internal class ProductInputCollection : RowCollection, IProductInputCollection
    {
        private static readonly string[] InputTables = { "ImageNode", "ProductInput", "LicensedContentProductInput" };

        private readonly OrderDatabase _database;
        private readonly object _productId;

        internal ProductInputCollection(OrderDatabase database, object productId)
            : base(null)
        {
            _database = database;
            _productId = productId;
            _rows = FindRows();
        }

        public bool IsGetAllRowsCollection
        {
            get { return false; }
        }

        public IRow[] FindRows()
        {
            lock (_database.Data)
            {
                return _database.Rows(InputTables.SelectMany(table => _database.Data.Tables[table].Rows.Cast<DataRow>())
                    .Where(row => row["ProductID"].Equals(_productId))
                    .OrderBy(row => row["Sequence"]));
            }
        }

        public IRow[] GetRows(bool reload)
        {
            if (reload)
            {
                _database.Reload();
            }
            _rows = FindRows();
            return _rows;
        }
    }

    public class BOFactory : IBOFactory
    {
        private readonly OrderDatabase _database = OrderDatabase.Open();

        public object GetBO(string name, int id)
        {
            lock (_database.Data)
            {
                DataTable table = _database.Data.Tables[name];
                DataRow row = table == null ? null : table.Rows.Find(id);
                if (row == null)
                {
                    throw new ArgumentException(string.Format("No {0} with id {1}", name, id));
                }
                return new Row(_database, row);
            }
        }

        internal static ProductInputCollection InputsOf(IRow product)
        {
            Row row = (Row)product;
            return new ProductInputCollection(row.Database, row.Id);
        }
    }

    /// <summary>
    /// Finds the products of an order.
    /// </summary>
    public class RpBOOrderHelper : IDisposable
    {
        /// <summary>
        /// The order's products that the named worker fulfils (columns OrderID and WorkerName).
        /// </summary>
        public IProductCollection GetProductFulfillCollection(IBOFactory factory, int orderId, string workerName)
        {
            OrderDatabase database = OrderDatabase.Open();
            lock (database.Data)
            {
                return new ProductCollection(database, database.Rows(database.Data.Tables["Product"].Rows.Cast<DataRow>()
                    .Where(row => row["OrderID"].Equals(orderId) && workerName.Equals(row["WorkerName"]))));
            }
        }

        public void Dispose()
        {
        }
    }
}
