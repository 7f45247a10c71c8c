/*
 * Loads a query's whole result into an in-memory DataTable and serves it through IRecordset as a
 * cursor-style recordset. ptr is the cursor. When filter is non-empty, getRow and CountRecords
 * read through table.DefaultView instead of table.Rows, so positions then index the filtered view.
 * Field reads go through fieldValue or readField, which turn DBNull into a per-column default and
 * GUIDs into strings. AddNew, Delete and the indexer setter change only table, and Update just
 * clears isAdded. deleted keeps the positions of Delete calls so that getBookmark and setBookmark
 * can map between current positions and positions before deletions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace Mellaria.SAF.SAFSQLClient
{
    [Serializable]
    public class Recordset : IRecordset, IDisposable
    {
        internal DataTable table;
        /// <summary>
        /// One row per result column, in ordinal order, as returned by GetSchemaTable;
        /// get_FieldType reads its DataTypeName by ordinal.
        /// </summary>
        internal DataTable schema;
        internal string query;
        /// <summary>
        /// Cursor into the current view: -1 is before the first record and CountRecords() past the
        /// last, the limits Move, MoveNext and MovePrevious keep.
        /// </summary>
        internal int ptr;
        internal bool isAdded;

        /// <summary>
        /// Null or empty means no filter; otherwise DefaultView's row filter is in force and every
        /// position indexes the view.
        /// </summary>
        internal string filter;
        /// <summary>
        /// Position of each deleted row as it was when deleted, newest first.
        /// </summary>
        internal FSharpList<int> deleted;
        /// <summary>
        /// Returned when no column can be resolved for a read or default.
        /// </summary>
        internal object globalDefault;

        /// <summary>
        /// Loads the query's rows and schema on a connection of its own, which is closed again.
        /// </summary>
        public Recordset(string connStr, string query)
        {
            // The query runs as Text, the SqlCommand default; leaving the using disposes the
            // connection after Load has read every row, so the recordset needs no open connection
            // later.
            using (var c = new Command(connStr, query))
            using (var reader = c.InnerCommand.ExecuteReader())
            {
                // The schema is taken before Load consumes the reader.
                this.schema = reader.GetSchemaTable();
                this.table = new DataTable();
                this.table.Load(reader);
            }
            this.query = query;
            this.deleted = FSharpList<int>.Empty;
            this.ptr = 0;
        }

        void IDisposable.Dispose()
        {
            this.close();
        }

        void IRecordset.Close()
        {
            this.close();
        }

        object IRecordset.this[object index]
        {
            get
            {
                return this.fieldValue(index);
            }
            set
            {
                // Writes to the row under the cursor; off either end, or for an index that is
                // neither int nor string, nothing is written.
                var row = this.getRow(this.ptr);
                if (row != null)
                {
                    var dataRow = row.Value;
                    if (index is int)
                    {
                        var i = (int)index;
                        dataRow[i] = value;
                    }
                    else
                    {
                        var name = index as string;
                        if (name != null)
                        {
                            dataRow[name] = value;
                        }
                    }
                }
            }
        }

        object IRecordset.get_DefaultValue(object index)
        {
            return this.defaultValue(this.getIndex(index));
        }

        string IRecordset.get_StrField(object i)
        {
            // fieldValue has already replaced DBNull by the column default, so "" appears only
            // when that default or the cell is null.
            var value = this.fieldValue(i);
            if (value == null)
            {
                return "";
            }
            else
            {
                var formattable = value as IFormattable;
                if (formattable != null)
                {
                    // The invariant culture keeps output the same on every machine: 1.5 gives
                    // "1.5", never "1,5".
                    return formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return value.ToString();
                }
            }
        }

        object IRecordset.Id
        {
            get
            {
                // Name lookup in DataColumnCollection falls back to ignoring case, so a column
                // named Id also matches.
                return this.fieldValue("ID");
            }
        }

        bool IRecordset.get_IsNull(object index)
        {
            // Reads the raw cell before fieldValue's default substitution; no current row counts
            // as null.
            var row = this.getRow(this.ptr);
            if (row != null)
            {
                var value = row.Value;
                if (index is int)
                {
                    var i = (int)index;
                    return value.IsNull(i);
                }
                else
                {
                    var name = index as string;
                    if (name != null)
                    {
                        return value.IsNull(name);
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            else
            {
                return true;
            }
        }

        string IRecordset.get_FieldName(object i)
        {
            var column = this.getColumn(i);
            // An int past the last column, an unknown name or any other index type gives "".
            return (column == null) ? "" : column.Value.ColumnName;
        }

        int IRecordset.get_FieldIndex(object name)
        {
            var column = this.getColumn(name);
            // -1 marks a column that cannot be resolved.
            return (column == null) ? -1 : column.Value.Ordinal;
        }

        string IRecordset.get_FieldType(object i)
        {
            var index = this.getIndex(i);
            if (index == null)
            {
                return "";
            }
            else
            {
                var ordinal = index.Value;
                // Schema rows follow column ordinals, so ordinal 2 reads the third column's SQL
                // type name, such as int or nvarchar.
                var typeName = schema.Rows[ordinal]["DataTypeName"];
                if (typeName == null)
                {
                    return "";
                }
                else
                {
                    var formattable = typeName as IFormattable;
                    if (formattable != null)
                    {
                        return formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        return typeName.ToString();
                    }
                }
            }
        }

        int IRecordset.FieldCount
        {
            get
            {
                return this.table.Columns.Count;
            }
        }

        string IRecordset.Query
        {
            get
            {
                return query;
            }
        }

        bool IRecordset.IsAdded
        {
            get
            {
                return this.isAdded;
            }
        }

        int IRecordset.RecordCount
        {
            get
            {
                return this.CountRecords();
            }
        }

        bool IRecordset.BOF
        {
            get
            {
                // True once the cursor has gone below row 0, and for an empty set.
                return this.ptr < 0 || this.CountRecords() == 0;
            }
        }

        bool IRecordset.EOF
        {
            get
            {
                // ptr equal to the count means past the last record.
                return this.ptr >= this.CountRecords() || this.CountRecords() == 0;
            }
        }

        void IRecordset.Move(int offset, int start)
        {
            // A negative start means from the current position, and the target is clamped to
            // -1..count: with 5 records, ptr 3 and Move(4, -1), the target 7 is stored as 5, so
            // EOF turns true.
            var from = start < 0 ? ptr : start;
            var target = from + offset;
            var n = target < 0 ? -1 : (target >= this.CountRecords() ? this.CountRecords() : target);
            this.ptr = n;
        }

        void IRecordset.MoveFirst()
        {
            this.ptr = 0;
        }

        void IRecordset.MoveLast()
        {
            // On an empty set this gives -1, so BOF is true.
            this.ptr = this.CountRecords() - 1;
        }

        void IRecordset.MovePrevious()
        {
            // Stops at -1; it never goes further before the start.
            this.ptr = ptr < 0 ? ptr : ptr - 1;
        }

        void IRecordset.MoveNext()
        {
            // Stops at the count, the EOF position.
            this.ptr = ptr >= this.CountRecords() ? ptr : ptr + 1;
        }

        int IRecordset.AbsolutePosition
        {
            get
            {
                return this.ptr;
            }
            set
            {
                // Stored unchecked; getRow later treats an out-of-range ptr as no current row.
                this.ptr = value;
            }
        }

        int IRecordset.Bookmark
        {
            get
            {
                return this.getBookmark();
            }
            set
            {
                this.setBookmark(value);
            }
        }

        bool IRecordset.Find(string query)
        {
            // Find searches from the first row, and FindNext from just after the cursor.
            return this.find(query, 0);
        }

        bool IRecordset.FindNext(string query)
        {
            return this.find(query, this.ptr + 1);
        }

        bool IRecordset.Filter(string f)
        {
            this.filter = f;
            return this.applyFilter();
        }

        string IRecordset.GetFilter
        {
            get
            {
                return this.filter;
            }
        }

        object[,] IRecordset.GetRows(int c, string[] f)
        {
            // n is the last position read: with 10 records, ptr 8 and c 5, n = 9, so rows 8 and 9
            // are returned; the cursor does not move.
            var n = ptr + c - 1 < this.CountRecords() ? ptr + c - 1 : this.CountRecords() - 1;
            // Each cell goes through readField, so DBNull becomes the column default and GUIDs
            // become strings without braces.
            var values = (from x in Enumerable.Range(ptr, Math.Max(0, (n - ptr) + 1))
                        let xRow = this.getRow(x).Value
                        select (
                            from col in Enumerable.Range(0, table.Columns.Count)
                            select this.readField(xRow.ItemArray, this.getIndex(col))
                            ).ToArray()).ToArray();

            // Folding back with Cons keeps the order of f, so f = {"A","B"} yields column indexes
            // [A, B]. Each name must resolve, because .Value on an unknown column throws.
            var ixs = ArrayModule.FoldBack(
                FuncConvert.FromFunc<string, FSharpList<int>, FSharpList<int>>((name, acc) => FSharpList<int>.Cons(this.getIndex(name).Value, acc)),
                f,
                FSharpList<int>.Empty);

            // An empty f keeps all columns in table order. A null f is passed to FoldBack before
            // this check is reached.
            var selected = f != null && f.Length == 0 ? values : (from row in values select (from ix in ixs select row[ix]).ToArray()).ToArray();

            // The result has one row per record read and one column per selected field.
            return ExtraTopLevelOperators.CreateArray2D<object[], object>(selected);
        }

        IDictionary<string, object> IRecordset.GetKeyValues()
        {
            // Keys are upper-cased column names and values come from the current row via
            // fieldValue, so with no current row each key maps to its column's default.
            return ExtraTopLevelOperators.CreateDictionary(from x in Enumerable.Range(0, this.table.Columns.Count)
                                                           let name = this.getColumn(x).Value.ColumnName
                                                           select Tuple.Create(this.upper(name), this.fieldValue(x)));
        }

        void IRecordset.AddNew()
        {
            // As in IDRecordset, the new row ends the filter, so the cursor can stand on it.
            this.table.Rows.Add(this.table.NewRow());
            this.filter = null;
            // With filter cleared, CountRecords is the table's row count, so the cursor lands on
            // the new last row.
            this.ptr = this.CountRecords() - 1;
            this.isAdded = true;
        }

        void IRecordset.Delete()
        {
            var row = this.getRow(this.ptr);
            if (row != null)
            {
                var value = row.Value;
                // Records the position before removal. The records after it shift down one, so ptr
                // is left on the record that followed.
                deleted = FSharpList<int>.Cons(this.ptr, deleted);
                this.table.Rows.Remove(value);
            }
            this.isAdded = false;
        }

        void IRecordset.Update()
        {
            // Only ends the AddNew state, so CancelUpdate no longer removes the row.
            this.isAdded = false;
        }

        void IRecordset.CancelUpdate()
        {
            if (isAdded)
            {
                // Removes the row that AddNew appended, the table's last; the cursor is not moved.
                this.table.Rows.RemoveAt(this.table.Rows.Count - 1);
                isAdded = false;
            }
        }

        internal string upper(string s)
        {
            return s.ToUpperInvariant();
        }

        internal int CountRecords()
        {
            // The view's count applies only while a filter is set, matching how getRow indexes.
            return string.IsNullOrEmpty(filter) ? this.table.Rows.Count : this.table.DefaultView.Count;
        }

        internal FSharpOption<DataColumn> getColumn(object index)
        {
            if (index is int)
            {
                var i = (int)index;
                return i < this.table.Columns.Count ? FSharpOption<DataColumn>.Some(this.table.Columns[i]) : null;
            }
            else
            {
                var name = index as string;
                if (name != null)
                {
                    var column = this.table.Columns[name];
                    return (column == null) ? null : FSharpOption<DataColumn>.Some(column);
                }
                else
                {
                    return null;
                }
            }
        }

        internal FSharpOption<int> fieldIndex(string name)
        {
            var column = this.table.Columns[name];
            return (column == null) ? null : FSharpOption<int>.Some(column.Ordinal);
        }

        /// <summary>
        /// An int is passed through without a range check; a string is resolved by name, and any
        /// other type gives None.
        /// </summary>
        internal FSharpOption<int> getIndex(object idx)
        {
            if (idx is int)
            {
                var i = (int)idx;
                return FSharpOption<int>.Some(i);
            }
            else
            {
                var name = idx as string;
                if (name != null)
                {
                    return this.fieldIndex(name);
                }
                else
                {
                    return null;
                }
            }
        }

        internal FSharpOption<DataRow> getRow(int p)
        {
            // Positions outside 0..count-1, or any position in an empty set, give no row instead
            // of throwing.
            var condition = (this.CountRecords() > 0) && p >= 0/*first row */ && p < this.CountRecords(); /*last row */
            return condition ?
                   string.IsNullOrEmpty(filter) ? FSharpOption<DataRow>.Some(table.Rows[p]) : FSharpOption<DataRow>.Some(this.table.DefaultView[p].Row) : null;
        }

        internal object defaultValue<T>(FSharpOption<T> index)
        {
            if (index != null)
            {
                var column = this.getColumn(index.Value);
                // A resolvable column yields SQLFunctions.defaultValue of its .NET type name, such
                // as Int32 or String.
                return column != null ? SQLFunctions.defaultValue(column.Value.DataType.Name) : globalDefault;
            }
            else
            {
                return globalDefault;
            }
        }

        internal object readField(object[] row, FSharpOption<int> index)
        {
            var value = Helpers.arrayItem<object>(row, globalDefault, index);
            if (value is DBNull)
            {
                return this.defaultValue(index);
            }
            else
            {
                if (value != null)
                {
                    var guid = value as Guid?;
                    // Guid.ToString gives the plain hyphenated form, without the braces fieldValue
                    // adds.
                    return guid != null ? guid.Value + "" : value;
                }
                else
                {
                    return this.defaultValue(index);
                }
            }
        }

        internal int getBookmark()
        {
            // TailOrNull is null only for the empty list, so with no deletions the bookmark is ptr
            // itself.
            if (deleted.TailOrNull == null)
            {
                return ptr;
            }
            else
            {
                // Each deletion at or before the position pushes it up one: with deleted [2] and
                // ptr 2, the bookmark is 3, the record's place before the delete.
                return ListModule.Fold<int, int>(
                    FuncConvert.FromFunc<int, int, int>((position, deletedIndex) => deletedIndex <= position ? position + 1 : position),
                    ptr,
                    deleted);
            }
        }

        internal void setBookmark(int bkm)
        {
            // FoldBack applies the deletions oldest first and undoes getBookmark: with deleted
            // [2], bookmark 3 gives position 2.
            var target = deleted.TailOrNull == null
                ? bkm
                : ListModule.FoldBack<int, int>(
                    FuncConvert.FromFunc<int, int, int>((deletedIndex, position) => deletedIndex < position ? position - 1 : position),
                    deleted,
                    bkm);
            // A bookmark that maps outside the current records leaves the cursor where it is.
            var condition = (this.CountRecords() > 0) && target >= 0/*first row */ && /*last row */ target < this.CountRecords();
            if (condition)
            {
                this.ptr = target;
            }
        }

        internal bool find(string condition, int off)
        {
            // DataTable expressions have no N prefix for Unicode literals, so Name = N'abc' is
            // rewritten as Name ='abc'.
            var expression = Regex.Replace(condition, "(=\\s*N')", "='", RegexOptions.IgnoreCase);
            // Searching works only without a filter; with one, false is returned and the cursor
            // stays put.
            if (!string.IsNullOrEmpty(filter))
            {
                return false;
            }
            else
            {
                var matches = table.Select(expression);
                if (matches != null && matches.Length == 0)
                {
                    // No match puts the cursor at the count, so EOF is true.
                    ptr = CountRecords();
                    return false;
                }
                else
                {
                    switch (off)
                    {
                        case 0:
                            ptr = table.Rows.IndexOf(matches[0]);
                            return true;
                        default:
                            // Positions are table positions, which match ptr here because no
                            // filter is active.
                            var match = ArrayModule.TryFind<DataRow>(FuncConvert.FromFunc<DataRow, bool>(row => this.table.Rows.IndexOf(row) >= off), matches);
                            if (match == null)
                            {
                                ptr = CountRecords();
                                return false;
                            }
                            else
                            {
                                ptr = table.Rows.IndexOf(match.Value);
                                return true;
                            }
                    }
                }
            }
        }

        internal bool applyFilter()
        {
            try
            {
                // A null filter makes Regex.Replace throw, so Filter(null) returns false while
                // CountRecords goes back to the whole table.
                var expression = Regex.Replace(filter, "(=\\s*N')", "='", RegexOptions.IgnoreCase);

                // An expression the DataView rejects throws here and turns into false; on success
                // the cursor moves to the first filtered record.
                this.table.DefaultView.RowFilter = expression;
                this.ptr = 0;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal object getDefault(object index)
        {
            return this.defaultValue(this.getIndex(index));
        }

        internal object fieldValue(object index)
        {
            var row = this.getRow(this.ptr);
            object value;
            if (row == null)
            {
                // No current row is treated as a DBNull cell, so reads past either end return the
                // column default instead of throwing.
                value = DBNull.Value;
            }
            else if (index is int)
            {
                value = row.Value[(int)index];
            }
            else
            {
                var name = index as string;
                value = name != null ? row.Value[name] : DBNull.Value;
            }
            object result;
            if (value is DBNull)
            {
                result = this.getDefault(index);
            }
            else
            {
                if (value != null)
                {
                    var guid = value as Guid?;
                    if (guid != null)
                    {
                        // GUIDs are wrapped in braces here, unlike readField's plain form.
                        result = "{" + guid.Value + "}";
                    }
                    else
                    {
                        result = value;
                    }
                }
                else
                {
                    result = this.getDefault(index);
                }
            }
            return result;
        }

        internal void close()
        {
            // Both IDisposable.Dispose and IRecordset.Close end here; the null checks cover tables
            // that were never assigned.
            if (!object.ReferenceEquals(this.table, null))
            {
                this.table.Dispose();
            }
            if (!object.ReferenceEquals(this.schema, null))
            {
                this.schema.Dispose();
            }
        }
    }
}
