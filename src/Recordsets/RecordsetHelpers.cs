/*
 * Supplies the closures and resumable sequence objects that recordset types use to walk DataTable
 * rows, project chosen fields, pair keys with values and parse numbers. Each sequence class is a
 * small state machine driven by GenerateNext: state 0 builds an enumerator, state 2 means a value
 * was just produced, and state 3 means the enumerator is disposed and the walk is over. Close and
 * GetFreshEnumerator let F# sequence code stop a walk early or restart it from state 0 with the
 * same captured inputs. The folder classes are step functions for F# list folds, and the parser
 * classes feed NumberParsing.ParseWithCultureFallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Mellaria.SAF.SAFSQLClient;

namespace Recordsets
{
  internal static class RecordsetHelpers
  {
    /// <summary>
    /// Yields the ItemArray of each row from Recordset.ptr through LastIndex inclusive. It reads
    /// the DataTable directly when no filter is set and its DefaultView otherwise, so once a filter
    /// is applied the same index means a position in the view, not in the table.
    /// </summary>
    [Serializable]
    internal sealed class RowValuesSequence : GeneratedSequenceBase<object[]>
    {
      public Recordset Recordset;
      public int LastIndex;
      public int RowIndex;
      /// <summary>
      /// Range enumerator; it is non-null only while ProgramCounter is 1 or 2, and it is disposed
      /// before the state becomes 3.
      /// </summary>
      public IEnumerator<int> @enum;
      /// <summary>
      /// 0 means not started, 1 means the enumerator was created, 2 means a row was just yielded,
      /// and 3 means finished.
      /// </summary>
      public int ProgramCounter;
      public object[] current;

      public RowValuesSequence(Recordset recordset, int lastIndex, int rowIndex, IEnumerator<int> enumerator, int programCounter, object[] current)
      {
        this.Recordset = recordset;
        this.LastIndex = lastIndex;
        this.RowIndex = rowIndex;
        this.@enum = enumerator;
        this.ProgramCounter = programCounter;
        this.current = current;
      }

      /// <summary>
      /// Returns 1 after storing the next row in current, and 0 once the range is exhausted; the
      /// next argument is never assigned.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<object[]> next)
      {
        bool advance = true;
        switch (ProgramCounter)
        {
          // Entering in state 1 skips MoveNext, so the call falls through to the finishing steps
          // and returns 0.
          case 1:
            advance = false;
            break;
          case 2:
            RowIndex = 0;
            break;
          case 3:
            current = null;
            return 0;
          // The range is built on the first call, not at construction, so it uses Recordset.ptr as
          // it is at that moment; if ptr is above LastIndex the range is empty and the first call
          // returns 0.
          default:
            @enum = Operators.OperatorIntrinsics.RangeInt32(Recordset.ptr, 1, LastIndex).GetEnumerator();
            ProgramCounter = 1;
            break;
        }
        if (advance && @enum.MoveNext())
        {
          RowIndex = @enum.Current;
          ProgramCounter = 2;
          // The filter is checked on every step, so changing it mid-walk switches the source
          // between the table and the view.
          if (string.IsNullOrEmpty(Recordset.filter))
            current = Recordset.table.Rows[RowIndex].ItemArray;
          else
            current = Recordset.table.DefaultView[RowIndex].Row.ItemArray;
          return 1;
        }
        // The state becomes 3 before Dispose, so a later call or Close never disposes the
        // enumerator a second time.
        ProgramCounter = 3;
        if (@enum != null) @enum.Dispose();
        @enum = null;
        current = null;
        return 0;
      }

      /// <summary>
      /// Because the state is set to 3 before Dispose runs, the loop ends after one pass even if
      /// Dispose throws; that exception is kept and rethrown only after the state is final.
      /// </summary>
      public override void Close()
      {
        Exception error = null;
        while (ProgramCounter != 3)
        {
          try
          {
            if (ProgramCounter == 1 || ProgramCounter == 2)
            {
              ProgramCounter = 3;
              if (@enum != null) @enum.Dispose();
            }
            ProgramCounter = 3;
            current = null;
          }
          catch (Exception e)
          {
            error = e;
          }
        }
        if (error != null) throw error;
      }

      public override bool CheckClose
      {
        // True only in states 1 and 2, the only states in which an enumerator may still need
        // disposing.
        get { return ProgramCounter != 0 && ProgramCounter != 3; }
      }

      public override object[] LastGenerated
      {
        get { return current; }
      }

      public override IEnumerator<object[]> GetFreshEnumerator()
      {
        // The restart keeps Recordset and LastIndex but resets the state to 0, so ptr is read
        // again on the first step of the new walk.
        return new RowValuesSequence(Recordset, LastIndex, 0, null, 0, null);
      }
    }

    /// <summary>
    /// Fold step that resolves a field name through fieldIndex and prepends the index; names that
    /// resolve to None are dropped. Because it prepends, folding ["a"; "b"] that map to 3 and 5
    /// yields [5; 3], the reverse of the input order.
    /// </summary>
    [Serializable]
    internal class FieldIndexFolder : OptimizedClosures.FSharpFunc<FSharpList<int>, string, FSharpList<int>>
    {
      public Recordset Recordset;

      internal FieldIndexFolder(Recordset recordset)
      {
        this.Recordset = recordset;
      }

      public override FSharpList<int> Invoke(FSharpList<int> acc, string x)
      {
        FSharpOption<int> index = Recordset.fieldIndex(x);
        if (index != null)
          return FSharpList<int>.Cons(index.Value, acc);
        return acc;
      }
    }

    /// <summary>
    /// Fold step that prepends the value of column i read from Row through readField. Folding the
    /// indexes [5; 3] gives [field 3; field 5], so when the indexes came from FieldIndexFolder the
    /// two reversals restore the original name order.
    /// </summary>
    [Serializable]
    internal class FieldValueFolder : OptimizedClosures.FSharpFunc<FSharpList<object>, int, FSharpList<object>>
    {
      public Recordset Recordset;
      public object[] Row;

      internal FieldValueFolder(Recordset recordset, object[] row)
      {
        this.Recordset = recordset;
        this.Row = row;
      }

      public override FSharpList<object> Invoke(FSharpList<object> acc, int i)
      {
        return FSharpList<object>.Cons(Recordset.readField(Row, FSharpOption<int>.Some(i)), acc);
      }
    }

    /// <summary>
    /// Walks the rows held in slice and yields, for each one, an array of the fields listed in
    /// FieldIndexes. It uses the same states as RowValuesSequence, with an enumerator over the
    /// slice array instead of an integer range.
    /// </summary>
    [Serializable]
    internal sealed class RowProjectionSequence : GeneratedSequenceBase<object[]>
    {
      public Recordset Recordset;
      public object[][] slice;
      public FSharpList<int> FieldIndexes;
      public object[] Row;
      public IEnumerator<object[]> @enum;
      public int ProgramCounter;
      public object[] current;

      public RowProjectionSequence(Recordset recordset, object[][] slice, FSharpList<int> fieldIndexes, object[] row, IEnumerator<object[]> enumerator, int programCounter, object[] current)
      {
        this.Recordset = recordset;
        this.slice = slice;
        this.FieldIndexes = fieldIndexes;
        this.Row = row;
        this.@enum = enumerator;
        this.ProgramCounter = programCounter;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<object[]> next)
      {
        bool advance = true;
        switch (ProgramCounter)
        {
          case 1:
            advance = false;
            break;
          case 2:
            Row = null;
            break;
          case 3:
            current = null;
            return 0;
          default:
            @enum = ((IEnumerable<object[]>)slice).GetEnumerator();
            ProgramCounter = 1;
            break;
        }
        if (advance && @enum.MoveNext())
        {
          Row = @enum.Current;
          ProgramCounter = 2;
          // An empty FieldIndexes list still yields one empty array per row rather than skipping
          // the row.
          current = ArrayModule.OfList(ListModule.Fold<int, FSharpList<object>>(new FieldValueFolder(Recordset, Row), FSharpList<object>.Empty, FieldIndexes));
          return 1;
        }
        ProgramCounter = 3;
        if (@enum != null) @enum.Dispose();
        @enum = null;
        current = null;
        return 0;
      }

      public override void Close()
      {
        Exception error = null;
        while (ProgramCounter != 3)
        {
          try
          {
            if (ProgramCounter == 1 || ProgramCounter == 2)
            {
              ProgramCounter = 3;
              if (@enum != null) @enum.Dispose();
            }
            ProgramCounter = 3;
            current = null;
          }
          catch (Exception e)
          {
            error = e;
          }
        }
        if (error != null) throw error;
      }

      public override bool CheckClose
      {
        get { return ProgramCounter != 0 && ProgramCounter != 3; }
      }

      public override object[] LastGenerated
      {
        get { return current; }
      }

      public override IEnumerator<object[]> GetFreshEnumerator()
      {
        // The restart reuses slice and FieldIndexes and clears Row, so each walk reads the same
        // rows again.
        return new RowProjectionSequence(Recordset, slice, FieldIndexes, null, null, 0, null);
      }
    }

    /// <summary>
    /// Yields one pair per table row from 0 to CountRecords() - 1: column 0 passed through upper is
    /// the key, and column 1 is the value. It indexes table.Rows directly, so neither filter nor
    /// ptr affects it.
    /// </summary>
    [Serializable]
    internal sealed class UpperKeyPairSequence : GeneratedSequenceBase<Tuple<string, object>>
    {
      public Recordset Recordset;
      public int RowIndex;
      public object[] row;
      public IEnumerator<int> @enum;
      public int ProgramCounter;
      public Tuple<string, object> current;

      public UpperKeyPairSequence(Recordset recordset, int rowIndex, object[] row, IEnumerator<int> enumerator, int programCounter, Tuple<string, object> current)
      {
        this.Recordset = recordset;
        this.RowIndex = rowIndex;
        this.row = row;
        this.@enum = enumerator;
        this.ProgramCounter = programCounter;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<Tuple<string, object>> next)
      {
        bool advance = true;
        switch (ProgramCounter)
        {
          case 1:
            advance = false;
            break;
          case 2:
            row = null;
            RowIndex = 0;
            break;
          case 3:
            current = null;
            return 0;
          default:
            // CountRecords() is read on the first call; a count of 0 gives the empty range 0 to -1
            // and no pairs.
            @enum = Operators.OperatorIntrinsics.RangeInt32(0, 1, Recordset.CountRecords() - 1).GetEnumerator();
            ProgramCounter = 1;
            break;
        }
        if (advance && @enum.MoveNext())
        {
          RowIndex = @enum.Current;
          // Indexing Rows by position requires CountRecords() to be at most table.Rows.Count, or
          // this line throws.
          row = Recordset.table.Rows[RowIndex].ItemArray;
          ProgramCounter = 2;
          object key = Recordset.readField(row, FSharpOption<int>.Some(0));
          // A null key becomes "", and IFormattable keys are formatted with the invariant culture,
          // so a double 1.5 gives "1.5" whatever the thread culture is.
          string s = key != null ? (key is IFormattable ? ((IFormattable)key).ToString(null, CultureInfo.InvariantCulture) : key.ToString()) : "";
          current = new Tuple<string, object>(Recordset.upper(s), Recordset.readField(row, FSharpOption<int>.Some(1)));
          return 1;
        }
        ProgramCounter = 3;
        if (@enum != null) @enum.Dispose();
        @enum = null;
        current = null;
        return 0;
      }

      public override void Close()
      {
        Exception error = null;
        while (ProgramCounter != 3)
        {
          try
          {
            if (ProgramCounter == 1 || ProgramCounter == 2)
            {
              ProgramCounter = 3;
              if (@enum != null) @enum.Dispose();
            }
            ProgramCounter = 3;
            current = null;
          }
          catch (Exception e)
          {
            error = e;
          }
        }
        if (error != null) throw error;
      }

      public override bool CheckClose
      {
        get { return ProgramCounter != 0 && ProgramCounter != 3; }
      }

      public override Tuple<string, object> LastGenerated
      {
        get { return current; }
      }

      public override IEnumerator<Tuple<string, object>> GetFreshEnumerator()
      {
        return new UpperKeyPairSequence(Recordset, 0, null, null, 0, null);
      }
    }

    /// <summary>
    /// Fold step that adds one to the running value each time an element is at or below it. Folding
    /// the ascending list [2; 5; 9] from 5 gives 2 ≤ 5 → 6, then 5 ≤ 6 → 7, and 9 &gt; 7 leaves 7;
    /// the result depends on the element order.
    /// </summary>
    [Serializable]
    internal class CountAtOrBelowFolder : OptimizedClosures.FSharpFunc<int, int, int>
    {
      internal CountAtOrBelowFolder()
      {
      }

      public override int Invoke(int acc, int value)
      {
        if (value <= acc)
          return acc + 1;
        return acc;
      }
    }

    /// <summary>
    /// Step shaped for foldBack, with the element first and the state second, that subtracts one
    /// when the element is at or below the state. Folding back [2; 5; 9] from 7 skips 9, then 5 → 6
    /// and 2 → 5, which undoes the CountAtOrBelowFolder example.
    /// </summary>
    [Serializable]
    internal class CountAboveFolder : OptimizedClosures.FSharpFunc<int, int, int>
    {
      internal CountAboveFolder()
      {
      }

      public override int Invoke(int x, int acc)
      {
        if (x <= acc)
          return acc - 1;
        return acc;
      }
    }

    /// <summary>
    /// Keeps rows whose position in table.Rows is at least off. IndexOf gives -1 for a row not in
    /// the collection, so such a row passes only when off is -1 or less.
    /// </summary>
    [Serializable]
    internal class RowIndexFilter : FSharpFunc<DataRow, bool>
    {
      public Recordset @this;
      public int off;

      public override bool Invoke(DataRow row)
      {
        return this.@this.table.Rows.IndexOf(row) >= off;
      }
    }
  }

  /// <summary>
  /// The same kinds of helpers for IDRecordset, which reads rows from its rows collection by
  /// integer position and counts them with cnt instead of using a DataTable.
  /// </summary>
  internal static class IdRecordsetHelpers
  {
    [Serializable]
    internal class IdRowAccessor : OptimizedClosures.FSharpFunc<int, int, object>
    {
      public IDRecordset Source;

      internal IdRowAccessor(IDRecordset source)
      {
        this.Source = source;
      }

      /// <summary>
      /// The column argument is ignored, and i is relative to the current ptr: with ptr 4 and i 2
      /// this returns rows[6].
      /// </summary>
      public override object Invoke(int i, int column)
      {
        return Source.rows[Source.ptr + i];
      }
    }

    /// <summary>
    /// Yields pairs of each index, formatted as an invariant string, with rows at that index, from
    /// 0 to cnt - 1. With cnt 3 it yields ("0", rows[0]), ("1", rows[1]) and ("2", rows[2]),
    /// starting at 0 whatever ptr is.
    /// </summary>
    [Serializable]
    internal sealed class IdRowPairSequence : GeneratedSequenceBase<Tuple<string, object>>
    {
      public IDRecordset Recordset;
      public int RowIndex;
      public IEnumerator<int> @enum;
      public int ProgramCounter;
      public Tuple<string, object> current;

      public IdRowPairSequence(IDRecordset recordset, int rowIndex, IEnumerator<int> enumerator, int programCounter, Tuple<string, object> current)
      {
        this.Recordset = recordset;
        this.RowIndex = rowIndex;
        this.@enum = enumerator;
        this.ProgramCounter = programCounter;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<Tuple<string, object>> next)
      {
        bool advance = true;
        switch (ProgramCounter)
        {
          case 1:
            advance = false;
            break;
          case 2:
            RowIndex = 0;
            break;
          case 3:
            current = null;
            return 0;
          default:
            // cnt is read on the first call, and a cnt of 0 makes the range empty.
            @enum = Operators.OperatorIntrinsics.RangeInt32(0, 1, Recordset.cnt - 1).GetEnumerator();
            ProgramCounter = 1;
            break;
        }
        if (advance && @enum.MoveNext())
        {
          RowIndex = @enum.Current;
          ProgramCounter = 2;
          string key = RowIndex.ToString(null, CultureInfo.InvariantCulture);
          current = new Tuple<string, object>(key, Recordset.rows[RowIndex]);
          return 1;
        }
        ProgramCounter = 3;
        if (@enum != null) @enum.Dispose();
        @enum = null;
        current = null;
        return 0;
      }

      public override void Close()
      {
        Exception error = null;
        while (ProgramCounter != 3)
        {
          try
          {
            if (ProgramCounter == 1 || ProgramCounter == 2)
            {
              ProgramCounter = 3;
              if (@enum != null) @enum.Dispose();
            }
            ProgramCounter = 3;
            current = null;
          }
          catch (Exception e)
          {
            error = e;
          }
        }
        if (error != null) throw error;
      }

      public override bool CheckClose
      {
        get { return ProgramCounter != 0 && ProgramCounter != 3; }
      }

      public override Tuple<string, object> LastGenerated
      {
        get { return current; }
      }

      public override IEnumerator<Tuple<string, object>> GetFreshEnumerator()
      {
        return new IdRowPairSequence(Recordset, 0, null, 0, null);
      }
    }

    /// <summary>
    /// Same step as CountAtOrBelowFolder: folding [2; 5; 9] from 5 ends at 7.
    /// </summary>
    [Serializable]
    internal class IdCountAtOrBelowFolder : OptimizedClosures.FSharpFunc<int, int, int>
    {
      internal IdCountAtOrBelowFolder()
      {
      }

      public override int Invoke(int acc, int value)
      {
        if (value <= acc)
          return acc + 1;
        return acc;
      }
    }

    /// <summary>
    /// Same foldBack step as CountAboveFolder: folding back [2; 5; 9] from 7 ends at 5.
    /// </summary>
    [Serializable]
    internal class IdCountAboveFolder : OptimizedClosures.FSharpFunc<int, int, int>
    {
      internal IdCountAboveFolder()
      {
      }

      public override int Invoke(int x, int acc)
      {
        if (x <= acc)
          return acc - 1;
        return acc;
      }
    }

    /// <summary>
    /// Binds condition so that idFinder can serve as a one-argument predicate over ids.
    /// </summary>
    [Serializable]
    internal class IdConditionMatcher : FSharpFunc<int, bool>
    {
      public IDRecordset @this;
      public string condition;

      internal IdConditionMatcher(IDRecordset @this, string condition)
      {
        this.@this = @this;
        this.condition = condition;
      }

      public override bool Invoke(int id)
      {
        return this.@this.idFinder(condition, id);
      }
    }

    /// <summary>
    /// Binds condition so that finder can serve as a one-argument predicate over ids.
    /// </summary>
    [Serializable]
    internal class IdFinderPredicate : FSharpFunc<int, bool>
    {
      public IDRecordset @this;
      public string condition;

      internal IdFinderPredicate(IDRecordset @this, string condition)
      {
        this.@this = @this;
        this.condition = condition;
      }

      public override bool Invoke(int id)
      {
        return this.@this.finder(condition, id);
      }
    }
  }

  internal static class NumberParsing
  {
    /// <summary>
    /// Turns v into an invariant string (null becomes ""), tries tryParse, then retries with every
    /// comma replaced by a dot. It returns the parsed value boxed, or v itself unchanged if both
    /// attempts fail. With DecimalParser, "12,5" fails at first because thousands separators are
    /// not allowed, then becomes "12.5" and returns 12.5m. "1,234.5" becomes "1.234.5", fails
    /// again, and v comes back as it was.
    /// </summary>
    internal static object ParseWithCultureFallback<T>(object v, FSharpFunc<string, Tuple<bool, T>> tryParse)
    {
      // A string v is not IFormattable, so it passes through ToString unchanged.
      string s = v != null ? (v is IFormattable ? ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture) : v.ToString()) : "";
      var parsed = tryParse.Invoke(s);
      if (parsed.Item1) return parsed.Item2;
      var normalized = s.Replace(',', '.');
      var reparsed = tryParse.Invoke(normalized);
      if (reparsed.Item1) return reparsed.Item2;
      // A null v fails both attempts on "", so null is returned.
      return v;
    }

    /// <summary>
    /// The styles allow surrounding whitespace, a leading or trailing sign and a decimal point, but
    /// no thousands separator or exponent. So "5-" parses as -5, "1E3" fails, and a failed parse
    /// reports false with 0.
    /// </summary>
    [Serializable]
    internal class DecimalParser : FSharpFunc<string, Tuple<bool, decimal>>
    {
      internal DecimalParser()
      {
      }

      public override Tuple<bool, decimal> Invoke(string x)
      {
        decimal result = default(decimal);
        bool ok = decimal.TryParse(x, NumberStyles.Integer | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
        return new Tuple<bool, decimal>(ok, result);
      }
    }

    /// <summary>
    /// Uses the same style rules for double; without an exponent style "1E3" fails here too, so
    /// ParseWithCultureFallback hands such a value back unparsed.
    /// </summary>
    [Serializable]
    internal class DoubleParser : FSharpFunc<string, Tuple<bool, double>>
    {
      internal DoubleParser()
      {
      }

      public override Tuple<bool, double> Invoke(string x)
      {
        double result = 0d;
        bool ok = double.TryParse(x, NumberStyles.Integer | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
        return new Tuple<bool, double>(ok, result);
      }
    }
  }
}
