using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.FSharp.Core;

namespace Mellaria.SAF.SAFSQLClient
{
    // numbered like the ADODB data type values
    [Serializable]
    public enum TypeEnum
    {
        /// <summary>
        /// Values match ADODB type numbers, so members must keep their numbers.
        /// </summary>
        Integer = 3,
        //
        // Summary:
        //     Indicates a floating point value (approximate floating point finite set of values)
        //     (DBTYPE_R8).
        Float = 5,
        //
        // Summary:
        //     Indicates a monetary value (decimal fixed-point finite set of values). Corresponds
        //     to a .NET Framework System.Decimal value (DBTYPE_CY).
        Money = 6,
        //
        // Summary:
        //     Indicates a date or a time or a datetime (DBTYPE_DATE).
        DateTime = 7,
        // Summary:
        //     Indicates a 1-byte signed integer (DBTYPE_I1).
        TinyInt = 16,
        //
        // Summary:
        //     Indicates a 1-byte unsigned integer (DBTYPE_UI1).
        UnsignedTinyInt = 17,
        //
        // Summary:
        //     Indicates a globally unique identifier (GUID) (DBTYPE_GUID).
        Guid = 72,

        //
        // Summary:
        //     Indicates a numeric value (finite set of values) (DBTYPE_NUMERIC).
        Decimal = 131,
        TimeStamp = 135,

        //
        // Summary:
        //     Indicates a zero-terminated character (null terminator) string (DBTYPE_STR).
        VarChar = 200,
        //
        // Summary:
        //     Indicates a null-terminated Unicode character (with null terminator) string
        //     (DBTYPE_WSTR).
        NVarChar = 202,
        //
        // Summary:
        //     Indicates a string value containing sequence of Unicode characters of variable
        //     length (DBTYPE_WSTR). Maps to System.Data.SqlDbType.NText.
        NText = 203,
        VarBinary = 204
    }

    // numbered like System.Data.ParameterDirection, which Parameter.Direction casts to and from
    [Serializable]
    public enum DirectionEnum
    {
        Input = 1,
        Output = 2,
        InputOutput = 3,
        ReturnValue = 6
    }

    /// <summary>
    /// Cursor-style access to one query's rows, with BOF and EOF marking the positions before the
    /// first and after the last record.
    /// </summary>
    public interface IRecordset
    {
        void Close();
        /// <summary>
        /// Compiled indexer name. Languages that use named indexed properties see FieldValue rather
        /// than Item.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("FieldValue")]
        object this[object index] { get; set; }
        object get_DefaultValue(object index);
        string get_StrField(object index);
        bool get_IsNull(object index);
        string get_FieldName(object index);
        int get_FieldIndex(object index);
        string get_FieldType(object index);
        int FieldCount { get; }
        object Id { get; }
        string Query { get; }
        bool IsAdded { get; }
        int RecordCount { get; }
        bool BOF { get; }
        bool EOF { get; }
        void Move(int offset, int start);
        void MoveFirst();
        void MoveLast();
        void MovePrevious();
        void MoveNext();
        int AbsolutePosition { get; set; }
        int Bookmark { get; set; }
        bool Find(string query);
        bool FindNext(string query);
        bool Filter(string filter);
        string GetFilter { get; }
        object[,] GetRows(int count, string[] fields);
        IDictionary<string, object> GetKeyValues();
        void AddNew();
        void Delete();
        void Update();
        void CancelUpdate();
    }

}
