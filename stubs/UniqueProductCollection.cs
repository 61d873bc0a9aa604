// Stand-in for UniqueProductCollection, the business-object layer's grouping of an order's product
// rows into unique products. No grouping rule is known from its callers, so each product row is a
// unique product that wraps itself.
using Velneto.RetailPlatform.BusinessObjects;

namespace UniqueProductCollection
{
    public interface IUniqueProductCollection
    {
        void SetRowArray(IRow[] rows);
        int Count { get; }
        object GetField(int index, string field);

        /// <summary>
        /// Sets the field on the unique product's wrapped products and writes them to the database.
        /// </summary>
        void SetField(int index, string field, object value);

        IRow[] GetWrappedProducts(int index);
        IProductInputCollection GetProductInputCollection(int index);
    }

    public class UniqueProductCollection : IUniqueProductCollection
    {
        private IRow[] _rows = new IRow[0];

        public void SetRowArray(IRow[] rows)
        {
            _rows = rows;
        }

        public int Count
        {
            get { return _rows.Length; }
        }

        public object GetField(int index, string field)
        {
            return _rows[index][field];
        }

        public void SetField(int index, string field, object value)
        {
            ((Row)_rows[index]).SetField(field, value);
        }

        public IRow[] GetWrappedProducts(int index)
        {
            return new[] { _rows[index] };
        }

        public IProductInputCollection GetProductInputCollection(int index)
        {
            return BOFactory.InputsOf(_rows[index]);
        }
    }
}
