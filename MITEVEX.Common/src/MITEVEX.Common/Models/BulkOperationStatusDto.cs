/*
 * Records one outcome per item of a bulk operation. Each ItemStatus pairs an item with a
 * MitevexStatusCode, and BulkOperationStatusDto is a plain List of these with a two-argument Add
 * shortcut.
 */
using MITEVEX.Common.Enums;

namespace MITEVEX.Common.Models
{
    public class ItemStatus<T> : ValueEquatable where T : class
    {
        public T Item { get; set; }
        public MitevexStatusCode Status { get; set; }

        public ItemStatus()
        {

        }

        public ItemStatus(T item, MitevexStatusCode status)
        {
            Item = item;
            Status = status;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return new object[] { Item, Status };
        }
    }

    public class BulkOperationStatusDto<T> : List<ItemStatus<T>> where T : class
    {
        public void Add(T item, MitevexStatusCode status)
        {
            Add(new ItemStatus<T>(item, status));
        }

        /// <summary>
        /// List&lt;T&gt; does not override GetHashCode, so without this the list would keep the
        /// reference-based default; here the hash comes from ValueEquatable.GenerateHashCode over
        /// the list.
        /// </summary>
        public override int GetHashCode()
        {
            return ValueEquatable.GenerateHashCode(this);
        }
    }
}
