/*
 * Holds the integer IDs that a SQL query returns in its first column as an in-memory recordset
 * with one field and a cursor. The constructor reads all rows at once into dataRows. rows is the
 * view the cursor walks: either that same array, or a copy filtered by an "id = n" condition. cnt
 * is kept equal to the view's length, and ptr runs from -1 (BOF) to cnt (EOF). AddNew, Delete and
 * CancelUpdate change dataRows and reset the view to it, and Delete records removed positions in
 * deleted, which the Bookmark property folds over.
 */
using System.Data.SqlClient;

using System;
using System.Text.RegularExpressions;
using system = System;
using System.Collections.Generic;

namespace Mellaria
{
  namespace SAF
  {

    namespace SAFSQLClient
    {



      /// <summary>
      /// Field arguments are ignored throughout: name, index, type and count are fixed, and every
      /// value read or written is the ID at the cursor.
      /// </summary>
      [system.Serializable()]
      public class IDRecordset : IRecordset, system.IDisposable
      {
        /// <summary>
        /// Loads the first column of the query's rows as IDs, on a connection of its own.
        /// </summary>
        public IDRecordset(string connStr, string query)
        {
          List<int> ids = new List<int>();
          // Convert.ToInt32 throws on a DBNull or out-of-range value, failing the whole
          // constructor; the reader and command are disposed when the block ends, so only the ints
          // are kept.
          using (Command c = new Command(connStr, query))
          using (SqlDataReader reader = c.InnerCommand.ExecuteReader())
          {
            while (reader.Read())
              ids.Add(system.Convert.ToInt32(reader.GetValue(0)));
          }
          this.dataRows = ids.ToArray();
          // rows shares the dataRows array, so no filter is active and the view shows every ID.
          this.rows = this.dataRows;
          this.cnt = this.rows.Length;
          this.query = query;
          // An empty deleted list makes Bookmark equal to ptr until something is deleted.
          this.deleted = Microsoft.FSharp.Collections.FSharpList<int>.Empty;
          this.ptr = 0;
        }

        #region Interfaces Definitions
        void system.IDisposable.Dispose()
        {
          this.close();
        }

        void IRecordset.Close()
        {
          this.close();
        }

        object IRecordset.this[object field]
        {
          get
          {
            return this.fieldValue();
          }
          set
          {
            // Off the view (at BOF, at EOF or on an empty set) the assignment is ignored.
            if (this.getRow(this.ptr) == null)
              return;
            // Writes into dataRows at the entry that ptr shows in the view; a value that does not
            // parse as an int throws FormatException, and null becomes the empty string, which
            // also throws.
            int i = this.dataIndex(this.ptr);
            this.dataRows[i] =
              int.Parse((value == null ?
                "" :
                value is IFormattable ?
                   (value as IFormattable).ToString(null, system.Globalization.CultureInfo.InvariantCulture)
                   :
                   value.ToString()));

            // Resets the view to the full array, so any active filter stops taking effect after an
            // assignment; the cursor stays on the written entry.
            this.rows = this.dataRows;
            this.cnt = this.rows.Length;
            this.ptr = i;
          }

        }


        object IRecordset.get_DefaultValue(object field)
        {
          return 0;
        }


        string IRecordset.get_StrField(object field)
        {
          // Formats the current ID with the invariant culture, e.g. -5 gives "-5"; off the view it
          // gives "0".
          return this.fieldValue().ToString(null, system.Globalization.CultureInfo.InvariantCulture);
        }

        object IRecordset.Id
        {
          get
          {
            return this.fieldValue();
          }
        }

        bool IRecordset.get_IsNull(object field)
        {
          // Distinguishes a stored 0 from the 0 that fieldValue returns off the view.
          return this.getRow(this.ptr) == null;
        }

        string IRecordset.get_FieldName(object field)
        {
          return "ID";
        }

        int IRecordset.get_FieldIndex(object field)
        {
          return 0;
        }


        string IRecordset.get_FieldType(object field)
        {
          return "int";
        }

        int IRecordset.FieldCount
        {
          get
          {
            return 1;
          }
        }

        string IRecordset.Query
        {
          get
          {
            return this.query;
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
            return this.cnt;
          }
        }

        bool IRecordset.BOF
        {
          get
          {
            // With cnt 0, BOF and EOF are both true whatever ptr holds.
            if (this.ptr < 0)
              return true;
            return this.cnt == 0;
          }
        }

        bool IRecordset.EOF
        {
          get
          {
            if (this.ptr >= this.cnt)
              return true;
            return this.cnt == 0;
          }
        }

        void IRecordset.Move(int offset, int start)
        {
          // A negative start means "from the cursor"; the result is clamped to -1..cnt, e.g. cnt
          // 5, ptr 3, Move(4, -1) gives 7, stored as 5 (EOF), while Move(-10, 2) gives -8, stored
          // as -1 (BOF).
          int from = start >= 0 ? start : this.ptr;
          int target = from + offset;
          this.ptr = target >= 0 ? (target >= this.cnt ? this.cnt : target) : -1;
        }

        void IRecordset.MoveFirst()
        {
          this.ptr = 0;
        }

        void IRecordset.MoveLast()
        {
          // On an empty view this sets ptr to -1, so BOF is true.
          this.ptr = this.cnt - 1;
        }

        void IRecordset.MovePrevious()
        {
          // Stops at -1; a ptr already below it, as AbsolutePosition can set, is left as is.
          this.ptr = this.ptr >= 0 ? this.ptr - 1 : this.ptr;
        }

        void IRecordset.MoveNext()
        {
          this.ptr = this.ptr >= this.cnt ? this.ptr : this.ptr + 1;
        }

        int IRecordset.AbsolutePosition
        {
          get
          {
            return this.ptr;
          }
          set
          {
            // Not clamped; any position outside 0..cnt-1 is simply off the view for getRow.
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
          // Searches the whole view from its start and leaves ptr on the first hit, or at EOF on a
          // miss.
          return this.find(query, 0);
        }

        bool IRecordset.FindNext(string query)
        {
          // From EOF, ptr + 1 exceeds rows.Length, so the search starts at the end and misses.
          return this.find(query, system.Math.Min(this.ptr + 1, this.rows.Length));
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

        object[,] IRecordset.GetRows(int c, string[] fields)
        {
          // i is the exclusive end of the block, capped at cnt: with ptr 2 and cnt 5, c 2 gives i
          // 4 (two rows) and c 10 gives i 5 (three rows).
          int i = this.ptr + c - 1 < this.cnt ? this.ptr + c : this.cnt;
          // Builds a zero-based array with i - ptr rows and one column, each cell produced by the
          // accessor helper given this recordset.
          return Microsoft.FSharp.Collections.Array2DModule.InitializeBased<object>(0, 0, i - this.ptr, 1, new Recordsets.IdRecordsetHelpers.IdRowAccessor(this));
        }

        IDictionary<string, object> IRecordset.GetKeyValues()
        {
          Dictionary<string, object> dictionary = new Dictionary<string, object>();
          // The current entry of the view, or 0 at BOF or EOF, as Id gives.
          dictionary.Add("ID", this.fieldValue());
          return dictionary;
        }

        void IRecordset.AddNew()
        {
          // new int[1] holds 0, so the appended ID is 0 until the indexer setter overwrites it.
          this.dataRows = Microsoft.FSharp.Collections.ArrayModule.Append<int>(this.dataRows, new int[1]);
          // The view is reset to all rows, which drops an active filter, and ptr lands on the new
          // last entry.
          this.rows = this.dataRows;
          this.cnt = this.rows.Length;
          this.ptr = this.cnt - 1;
          this.isAdded = true;
        }

        void IRecordset.Delete()
        {
          // ptr becomes the position in dataRows of the entry it shows in the view, which the
          // removal below and the deleted list use.
          this.ptr = this.dataIndex(this.ptr);
          // Positions are pushed at the head, so deleted lists them newest first.
          this.deleted = Microsoft.FSharp.Collections.FSharpList<int>.Cons(this.ptr, this.deleted);
          // cnt briefly holds dataRows.Length for the branches below, not the view size.
          this.cnt = this.dataRows.Length;
          // Removes the entry at ptr: the first, the last, or a middle one by joining the parts
          // around it, e.g. [4, 7, 9] with ptr 1 becomes [4, 9].
          this.dataRows =
            this.ptr == 0 ?
              this.cnt > 0 ? Microsoft.FSharp.Collections.ArrayModule.GetSubArray<int>(this.dataRows, this.ptr + 1, 0 + this.dataRows.Length - 1) : new int[0]
              :
              this.ptr >= this.cnt - 1 ? Microsoft.FSharp.Collections.ArrayModule.GetSubArray<int>(this.dataRows, 0, this.cnt - 1) : Microsoft.FSharp.Collections.ArrayModule.Append<int>(Microsoft.FSharp.Collections.ArrayModule.GetSubArray<int>(this.dataRows, 0, this.ptr), Microsoft.FSharp.Collections.ArrayModule.GetSubArray<int>(this.dataRows, this.ptr + 1, this.dataRows.Length - this.ptr - 1));
          this.rows = this.dataRows;
          this.cnt = this.rows.Length;
          // ptr is not moved, so it now shows the entry after the removed one, 9 in that example,
          // or EOF when the last was removed.
          this.isAdded = false;
        }

        void IRecordset.Update()
        {
          // Only clears isAdded; the added entry and its value already sit in dataRows, so
          // CancelUpdate no longer removes it afterward.
          this.isAdded = false;
        }

        void IRecordset.CancelUpdate()
        {
          if (this.isAdded)
          {
            // Removes the entry that AddNew appended, the last of dataRows, and shows every row
            // again, as AddNew does; the cursor is not moved.
            this.dataRows = Microsoft.FSharp.Collections.ArrayModule.GetSubArray<int>(this.dataRows, 0, this.dataRows.Length - 1);
            this.rows = this.dataRows;
            this.cnt = this.rows.Length;
            this.isAdded = false;
          }
        }
        #endregion

        #region Private Data

        /// <summary>
        /// Returned by the Query property and not used otherwise.
        /// </summary>
        internal string query;
        /// <summary>
        /// All IDs, including added ones and excluding deleted ones, in load order.
        /// </summary>
        internal int[] dataRows;
        /// <summary>
        /// Either the same array as dataRows or a filtered copy; the cursor indexes this one.
        /// </summary>
        internal int[] rows;
        internal int cnt;
        /// <summary>
        /// Kept in -1..cnt by the Move methods and find, though AbsolutePosition can store any
        /// value.
        /// </summary>
        internal int ptr;
        /// <summary>
        /// Set by AddNew, cleared by Update, Delete and CancelUpdate.
        /// </summary>
        internal bool isAdded;
        /// <summary>
        /// Null until Filter is called; set to "" when a filter is rejected.
        /// </summary>
        internal string filter;
        /// <summary>
        /// Positions in dataRows at the time of each deletion, newest first.
        /// </summary>
        internal Microsoft.FSharp.Collections.FSharpList<int> deleted;
        #endregion

        #region Utils
        internal Microsoft.FSharp.Core.FSharpOption<int> getRow(int p)
        {

          // The null return is F# None, which DefaultArg and the callers' null checks treat as no
          // row.
          if (this.cnt > 0 && p >= 0 && p < this.cnt)
            return Microsoft.FSharp.Core.FSharpOption<int>.Some(this.rows[p]);
          else
            return null;
        }

        internal int dataIndex(int p)
        {
          // The view keeps dataRows' order and, under a filter, every entry of one ID, so the n-th
          // entry of an ID in the view is its n-th entry in dataRows. Off the view p is kept.
          if (this.getRow(p) == null)
            return p;
          int n = 0;
          // Example: dataRows [2, 5, 7, 5] filtered to rows [5, 5] with p 1 counts n = 1, and the
          // second loop returns 3, the second 5 in dataRows.
          for (int i = 0; i < p; i++)
            if (this.rows[i] == this.rows[p])
              n++;
          // Has no bound; it ends because, under the rule above, dataRows holds at least n + 1
          // copies of the ID.
          for (int i = 0; ; i++)
            if (this.dataRows[i] == this.rows[p] && n-- == 0)
              return i;
        }

        internal int getBookmark()
        {
          // With no deletions the bookmark is ptr; otherwise a helper folder combines ptr with
          // each deleted position, starting from the newest.
          return
            this.deleted.TailOrNull == null ?
              this.ptr
              : Microsoft.FSharp.Collections.ListModule.Fold<int, int>(new Recordsets.IdRecordsetHelpers.IdCountAtOrBelowFolder(), this.ptr, this.deleted);
        }

        internal void setBookmark(int bkm)
        {
          // FoldBack walks deleted from its tail, so the positions are applied oldest first, the
          // reverse of getBookmark.
          int target =
            this.deleted.TailOrNull == null ?
              bkm
              :
              Microsoft.FSharp.Collections.ListModule.FoldBack<int, int>(new Recordsets.IdRecordsetHelpers.IdCountAboveFolder(), this.deleted, bkm);

          // A target outside the view leaves the cursor where it was.
          this.ptr = this.cnt > 0 && target >= 0 && target < this.cnt ? target : this.ptr;
        }
        internal bool checkCondition(string condition)
        {

          // The pattern accepts only a whole string of "id", optional spaces, "=", optional spaces
          // and an optionally negative integer, in any letter case.
          Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpList<Group>> fsOption = Helpers.MatchGroups("(?i)\\Aid\\s*=\\s*(-?\\d+)\\z", condition);
          if (fsOption != null)
          {
            return true;
          }

          return false;

        }

        internal bool finder(string condition, int id)
        {
          Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpList<Group>> fsOption =
            Helpers.MatchGroups("(?i)\\Aid\\s*=\\s*(-?\\d+)\\z", condition);

          if (fsOption != null)
          {
            // Group 1 is the optionally signed digits.
            Group group = fsOption.Value[1];
            // Compares as numbers, so "id = 007" matches 7, and "-0" matches 0.
            int n;
            // Digits too large for an int fail TryParse, so such a condition matches no ID.
            return int.TryParse(group.Value, system.Globalization.NumberStyles.AllowLeadingSign, system.Globalization.CultureInfo.InvariantCulture, out n) && n == id;
          }
          return false;
        }

        internal bool idFinder(string condition, int id)
        {
          Microsoft.FSharp.Core.FSharpOption<string> fsOption =
           Helpers.ExtractIdParameter(condition);
          if (fsOption != null)
          {
            string m = fsOption.Value;
            int n;
            // Any extracted text that is not an int, or is out of its range, matches nothing.
            return int.TryParse(m, system.Globalization.NumberStyles.AllowLeadingSign, system.Globalization.CultureInfo.InvariantCulture, out n) && n == id;

          }
          return false;
        }


        internal bool find(string condition, int off)
        {
          Recordsets.IdRecordsetHelpers.IdConditionMatcher matcher = new Recordsets.IdRecordsetHelpers.IdConditionMatcher(this, condition);
          // The index found is relative to the slice starting at off, hence num + off below: with
          // off 2 and a match at slice index 1, ptr becomes 3.
          Microsoft.FSharp.Core.FSharpOption<int> fsOption =
            Microsoft.FSharp.Collections.ArrayModule.TryFindIndex<int>(matcher,
            Microsoft.FSharp.Collections.ArrayModule.GetSubArray<int>(this.rows, off, this.rows.Length - off));
          if (fsOption == null)
          {
            // A miss leaves the cursor at EOF.
            this.ptr = this.cnt;
            return false;
          }
          int num = fsOption.Value;
          this.ptr = num + off;
          return true;
        }

        internal bool applyFilter()
        {
          // A null or empty filter shows every row again and moves to the first.
          if (string.IsNullOrEmpty(this.filter))
          {
            this.rows = this.dataRows;
            this.cnt = this.rows.Length;
            this.ptr = 0;
            return true;
          }

          else
          {
            if (this.checkCondition(this.filter))
            {
              // Builds a new array; dataRows itself is not changed.
              this.rows = Microsoft.FSharp.Collections.ArrayModule.Filter<int>(new Recordsets.IdRecordsetHelpers.IdFinderPredicate(this, this.filter), this.dataRows);
              this.cnt = this.rows.Length;
              this.ptr = 0;
              return true;
            }
            else
            {
              // A rejected filter is forgotten, but the current view and cursor are kept.
              this.filter = "";
              return false;
            }
          }

        }


        internal int fieldValue()
        {
          // Gives 0 whenever the cursor is off the view, as well as for a stored 0.
          return Microsoft.FSharp.Core.Operators.DefaultArg<int>(this.getRow(this.ptr), 0);
        }
        #endregion

        internal void close()
        {
          // The deleted list and ptr are not reset; cnt is 0, so every position is off the view.
          this.rows = new int[0];
          // The deleted list and ptr are left as they were.
          this.dataRows = new int[0];
          this.cnt = 0;
        }

      }



    }
  }
}
