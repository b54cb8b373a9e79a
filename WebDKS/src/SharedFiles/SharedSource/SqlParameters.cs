using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.Versioning;
using System.Data.SqlClient;

namespace WebDKS.Data.Sql
{
    /// <summary>
    /// Ordered list of SqlParameter objects. The backing ArrayList is created lazily by
    /// ArrayList(), so every member that reads items directly must handle items being null.
    /// </summary>
    public class SqlParameters : MarshalByRefObject, IDataParameterCollection
    {
        private ArrayList items;
        /// <summary>
        /// Exact comparison under the current culture; used first by IndexOf(string).
        /// </summary>
        public static int SrcCompare(string strA, string strB)
        {
            return CultureInfo.CurrentCulture.CompareInfo.Compare(strA, strB, CompareOptions.None);
        }

        /// <summary>
        /// Ignores case, width and kana type; used only when no exact match exists.
        /// </summary>
        public static int DstCompare(string strA, string strB)
        {
            return CultureInfo.CurrentCulture.CompareInfo.Compare(strA, strB, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth | CompareOptions.IgnoreKanaType);
        }

        //
        // Summary:
        //     Adds the specified System.Data.SqlClient.SqlParameter to the collection.
        //
        // Parameters:
        //   value:
        //     The System.Data.SqlClient.SqlParameter to add to the collection.
        //
        // Returns:
        //     The added System.Data.SqlClient.SqlParameter object.
        public SqlParameter Add(SqlParameter value)
        {
            // Validate has an empty body, so this accepts null and the same parameter more than
            // once.
            AddWithoutEvents(value);
            return value;
        }
        //
        // Summary:
        //     Adds the specified System.Data.SqlClient.SqlParameter object to the collection.
        //
        // Parameters:
        //   value:
        //     A System.Object that is the System.Data.SqlClient.SqlParameter to add.
        //
        // Returns:
        //     The index of the new System.Data.SqlClient.SqlParameter object.
        public int Add(object value)
        {
            // ValidateType does not reject anything. The cast on the next line is what throws
            // InvalidCastException for a non-SqlParameter, while null passes and is added.
            ValidateType(value);
            this.Add((SqlParameter)value);
            // Add always appends, so the new item sits at Count - 1.
            return this.Count - 1;
        }
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return this.Add(new SqlParameter(parameterName, sqlDbType));
        }
        public SqlParameter Add(string parameterName, object value)
        {
            return this.Add(new SqlParameter(parameterName, value));
        }
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return this.Add(new SqlParameter(parameterName, sqlDbType, size));
        }
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size, string sourceColumn)
        {
            return this.Add(new SqlParameter(parameterName, sqlDbType, size, sourceColumn));
        }
        private void AddWithoutEvents(SqlParameter value)
        {
            this.Validate(-1, value);
            this.ArrayList().Add(value);
        }

        //
        // Summary:
        //     Returns the underlying System.Collections.ArrayList, creating it if needed.
        //
        // Returns:
        //     The list of System.Data.SqlClient.SqlParameter objects.
        private ArrayList ArrayList()
        {
            // The list is created on first use, so Count and IndexOf must treat a null list as
            // empty.
            if (this.items == null)
            {
                this.items = new ArrayList();
            }
            return this.items;
        }

        //
        // Summary:
        //     Removes all the parameter objects from the collection.
        public void Clear()
        {
            // With Count 0 there is nothing to clear, and this also skips the case where items was
            // never created.
            if (0 < this.Count)
            {
                this.ClearWithoutEvents();
            }
        }
        private void ClearWithoutEvents()
        {
            if (this.items == null)
            {
                return;
            }
            this.items.Clear();
        }

        //
        // Summary:
        //     Gets a value indicating whether a System.Data.SqlClient.SqlParameter with the
        //     specified value is contained in the collection.
        //
        // Parameters:
        //   value:
        //     An System.Object representing a System.Data.SqlClient.SqlParameter.
        //
        // Returns:
        //     true if the System.Data.SqlClient.SqlParameter is in the collection; otherwise
        //     false.
        public bool Contains(object value)
        {
            // This matches by reference, not by name. A different SqlParameter with the same name
            // returns false.
            return -1 != this.IndexOf(value);
        }
        //
        // Summary:
        //     Gets a value indicating whether a System.Data.SqlClient.SqlParameter with the
        //     specified parameter name exists in the collection.
        //
        // Parameters:
        //   value:
        //     The name of the System.Data.SqlClient.SqlParameter object to find.
        //
        // Returns:
        //     true if the collection contains the parameter; otherwise false.
        public bool Contains(string value)
        {
            return -1 != this.IndexOf(value);
        }

        //
        // Summary:
        //     Copies all the elements of the collection to the specified one-dimensional
        //     System.Array starting at the specified destination System.Array index.
        //
        // Parameters:
        //   array:
        //     The one-dimensional System.Array that is the destination of the elements copied
        //     from the collection. The array must have zero-based indexing.
        //
        //   index:
        //     The zero-based index in array at which copying starts.
        public void CopyTo(Array array, int index)
        {
            // This creates the backing list if it is absent, so an unused collection copies
            // nothing instead of failing.
            ArrayList().CopyTo(array, index);
        }
        //
        // Summary:
        //     Returns an enumerator that iterates through the collection.
        //
        // Returns:
        //     An enumerator object.
        public IEnumerator GetEnumerator()
        {
            return ArrayList().GetEnumerator();
        }

        //
        // Summary:
        //     Gets the index of a specific System.Data.SqlClient.SqlParameter in the collection.
        //
        // Parameters:
        //   value:
        //     The object to find.
        //
        // Returns:
        //     The zero-based location of the specified System.Data.SqlClient.SqlParameter that
        //     is a value in the collection. Returns -1 if the value is not found in the collection.
        public int IndexOf(object value)
        {
            // Null is never found and returns -1.
            if (null != value)
            {
                ValidateType(value);
                if (this.items != null)
                {
                    int count = this.items.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // Reference equality on object, so only the same instance matches.
                        if (value == this.items[i])
                        {
                            return i;
                        }
                    }
                }
            }
            return -1;
        }
        //
        // Summary:
        //     Gets the index of the System.Data.SqlClient.SqlParameter object with a specified
        //     name.
        //
        // Parameters:
        //   parameterName:
        //     The name of the System.Data.SqlClient.SqlParameter object to retrieve.
        //
        // Returns:
        //     The zero-based location of the System.Data.SqlClient.SqlParameter object with a specified
        //     name within the collection. Returns -1 if the object does not exist in the collection.
        public int IndexOf(string parameterName)
        {
            if (items != null)
            {
                int count = items.Count;
                // The exact pass runs over the whole list before the loose pass. Example: with
                // "@id" at 0 and "@ID" at 1, looking up "@ID" returns 1, not 0.
                for (int i = 0; i < count; i++)
                {
                    if (SrcCompare(parameterName, ((SqlParameter)items[i]).ParameterName) == 0)
                    {
                        return i;
                    }
                }
                // Only reached when no name matches exactly. The first name equal under DstCompare
                // wins.
                for (int i = 0; i < count; i++)
                {
                    if (DstCompare(parameterName, ((SqlParameter)items[i]).ParameterName) == 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
        //
        // Summary:
        //     Inserts a System.Data.SqlClient.SqlParameter object into the collection at the
        //     specified index.
        //
        // Parameters:
        //   value:
        //     The System.Data.SqlClient.SqlParameter object to insert.
        //
        //   index:
        //     The zero-based index at which to insert the System.Data.SqlClient.SqlParameter
        //     object.
        public void Insert(int index, object value)
        {
            ValidateType(value);
            Validate(-1, (SqlParameter)value);
            // The list is created first, so inserting at 0 into an empty collection works. An
            // index outside 0..Count throws ArgumentOutOfRangeException from ArrayList.
            ArrayList().Insert(index, value);
        }

        /// <summary>
        /// Has an empty body. Bounds errors come from ArrayList itself as
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void RangeCheck(int index)
        {
        }
        /// <summary>
        /// Returns -1 for an unknown name. Callers pass it straight to the list, which throws
        /// ArgumentOutOfRangeException, or NullReferenceException if nothing was ever added.
        /// </summary>
        private int RangeCheck(string parameterName)
        {
            int index = IndexOf(parameterName);
            return index;
        }

        //
        // Summary:
        //     Gets a value indicating whether the collection has fixed size.
        //
        // Returns:
        //     Always returns false.
        bool System.Collections.IList.IsFixedSize
        {
            get
            {
                return false;
            }
        }
        //
        // Summary:
        //     Gets a value indicating whether the collection is read-only. Always returns false.
        //
        // Returns:
        //     Always returns false.
        bool System.Collections.IList.IsReadOnly
        {
            get
            {
                return false;
            }
        }
        //
        // Summary:
        //     Gets a value indicating whether access to the collection is synchronized (thread-safe).
        //     Always returns false.
        //
        // Returns:
        //     Always returns false.
        bool System.Collections.ICollection.IsSynchronized
        {
            get
            {
                return false;
            }
        }
        //
        // Summary:
        //     Gets or sets the System.Data.SqlClient.SqlParameter object at the specified index.
        //
        // Parameters:
        //   index:
        //     The zero-based index of the parameter object in the collection.
        //
        // Returns:
        //     The System.Data.SqlClient.SqlParameter object at the specified index.
        object System.Collections.IList.this[int index]
        {
            get
            {
                // The explicit interface members route through the typed indexers, so they share
                // their bounds and lookup rules.
                return this[index];
            }
            set
            {
                ValidateType(value);
                this[index] = (SqlParameter)value;
            }
        }
        //
        // Summary:
        //     Gets or sets the System.Data.SqlClient.SqlParameter object with the specified
        //     name.
        //
        // Parameters:
        //   index:
        //     The name of the System.Data.SqlClient.SqlParameter object in the collection.
        //
        // Returns:
        //     The System.Data.SqlClient.SqlParameter with the specified name.
        object IDataParameterCollection.this[string index]
        {
            get
            {
                return this[index];
            }
            set
            {
                ValidateType(value);
                this[index] = (SqlParameter)value;
            }
        }

        //
        // Summary:
        //     Gets an object that can be used to synchronize access to the collection.
        //
        // Returns:
        //     The collection itself.
        object System.Collections.ICollection.SyncRoot
        {
            get
            {
                // The collection itself serves as the lock object.
                return this;
            }
        }

        private void Replace(int index, SqlParameter newValue)
        {
            Validate(index, newValue);
            // items is null when nothing was ever added, which gives NullReferenceException here
            // for any index.
            items[index] = newValue;
        }


        //
        // Summary:
        //     Removes the specified parameter object from the collection.
        //
        // Parameters:
        //   value:
        //     The System.Data.SqlClient.SqlParameter object to remove.
        public void Remove(object value)
        {
            ValidateType(value);
            // This looks up by reference. If the instance is absent, -1 reaches RemoveIndex and
            // ArrayList throws ArgumentOutOfRangeException.
            int index = IndexOf((SqlParameter)value);
            RemoveIndex(index);
        }
        //
        // Summary:
        //     Removes the specified System.Data.SqlClient.SqlParameter from the collection using
        //     a specific index.
        //
        // Parameters:
        //   index:
        //     The zero-based index of the parameter.
        public void RemoveAt(int index)
        {
            RangeCheck(index);
            RemoveIndex(index);
        }
        //
        // Summary:
        //     Removes the specified System.Data.SqlClient.SqlParameter from the collection using
        //     a specific name.
        //
        // Parameters:
        //   parameterName:
        //     The name of the System.Data.SqlClient.SqlParameter object in the collection.
        public void RemoveAt(string parameterName)
        {
            int index = RangeCheck(parameterName);
            RemoveIndex(index);
        }
        private void RemoveIndex(int index)
        {
            // This reads items directly without creating it, so removing from a never-filled
            // collection throws NullReferenceException.
            ArrayList arrayList = this.items;
            arrayList.RemoveAt(index);
        }

        private void Validate(int index, SqlParameter value)
        {
        }

        //
        // Summary:
        //     Gets the number of System.Data.SqlClient.SqlParameter objects in the collection.
        //
        // Returns:
        //     The number of items in the collection.
        public int Count
        {
            get
            {
                // This reports 0 without creating the backing list.
                if (null == items)
                {
                    return 0;
                }
                return items.Count;
            }
        }
        //
        // Summary:
        //     Gets or sets the System.Data.SqlClient.SqlParameter object at the specified index.
        //
        // Parameters:
        //   index:
        //     The zero-based index of the parameter.
        //
        // Returns:
        //     The System.Data.SqlClient.SqlParameter object at the specified index.
        public SqlParameter this[int index]
        {
            get
            {
                RangeCheck(index);
                return (SqlParameter)items[index];
            }
            set
            {
                RangeCheck(index);
                Replace(index, value);
            }
        }
        //
        // Summary:
        //     Gets or sets the System.Data.SqlClient.SqlParameter object with the specified
        //     name.
        //
        // Parameters:
        //   parameterName:
        //     The name of the System.Data.SqlClient.SqlParameter object in the collection.
        //
        // Returns:
        //     A System.Data.SqlClient.SqlParameter object with the specified name.
        public SqlParameter this[string parameterName]
        {
            get
            {
                int index = RangeCheck(parameterName);
                // An unknown name yields index -1, which throws here instead of returning null.
                return (SqlParameter)items[index];
            }
            set
            {
                int index = RangeCheck(parameterName);
                Replace(index, value);
            }
        }

        private Type ItemType
        {
            get
            {
                return typeof(SqlParameter);
            }
        }

        private void ValidateType(object value)
        {
            // The result of IsInstanceOfType is discarded. Type enforcement happens only at the
            // casts in callers.
            ItemType.IsInstanceOfType(value);
        }
    }
}
