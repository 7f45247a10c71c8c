/*
 * Defines FieldInfo, a name/data-type pair whose equality, hashing and ordering all use both
 * strings, with the name compared first. defaultValue maps a type name to the value used for that
 * type. GetString and ExecuteScalar run a single scalar query on their own Command and turn a
 * missing result into "" or None. optionSql builds the parameterised text for an option lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.FSharp.Core;

namespace Mellaria.SAF.SAFSQLClient
{
    public static partial class SQLFunctions
    {
        /// <summary>
        /// Ordering is ordinal, by fieldName first and fieldDataType only on a tie. A null other
        /// sorts before this instance.
        /// </summary>
        [Serializable]
        internal sealed class FieldInfo :  IEquatable<FieldInfo>, IStructuralEquatable, IComparable<FieldInfo>, IComparable, IStructuralComparable
        {
            internal string fieldName;
            internal string fieldDataType;
            internal string name { get { return fieldName; } }
            internal string dataType { get { return fieldDataType; } }

            internal FieldInfo(string name, string dataType)
            {
                this.fieldName = name;
                this.fieldDataType = dataType;
            }

            public int CompareTo(FieldInfo obj)
            {
                int idx;
                if (obj == null) return 1; // 'this' is greater
                if ((idx=string.CompareOrdinal(fieldName, obj.fieldName)) != 0) return idx;
                return string.CompareOrdinal(fieldDataType, obj.fieldDataType);
            }

            // -------------------------------------------------------------
            // IComparable
            // -------------------------------------------------------------
            public int CompareTo(object obj)
            {
                // A null argument casts and returns 1; an argument that is not a FieldInfo throws
                // InvalidCastException.
                return this.CompareTo( (FieldInfo)obj );
            }

            // -------------------------------------------------------------
            // IStructuralComparable
            // -------------------------------------------------------------
            public int CompareTo(object obj, System.Collections.IComparer comp)
            {
                // The cast comes before the null test, which still works because casting null
                // succeeds; a non-FieldInfo throws. The comparer argument is not consulted.
                FieldInfo other = (FieldInfo)obj;
                if (obj == null) return 1;  // 'this' is greater
                int idx;
                if((idx=string.CompareOrdinal(fieldName, other.fieldName))!=0) return idx;
                return string.CompareOrdinal(fieldDataType, other.fieldDataType);
            }

            // -------------------------------------------------------------
            // IStructuralEquatable
            // -------------------------------------------------------------
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                int hashcode = 0;
                // Mixes dataType and then name into the running value, with a null field
                // contributing 0; the comparer argument is not consulted.
                hashcode = -1640531527 + (((dataType)?.GetHashCode() ?? 0) + ((hashcode << 6) + (hashcode >> 2)));
                hashcode = -1640531527 + (((name)?.GetHashCode() ?? 0) + ((hashcode << 6) + (hashcode >> 2)));
                    return hashcode;
            }

            public sealed override int GetHashCode()
            {
                // Routing through the structural overload keeps both hash paths equal for the same
                // fields.
                return ((IStructuralEquatable)this).GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            // -------------------------------------------------------------
            // Object overrides
            // -------------------------------------------------------------
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (obj == null) return false;
                var other = obj as FieldInfo;
                if (other == null) return false;
                return string.Equals(fieldName, other.fieldName)
                        && string.Equals(fieldDataType, other.fieldDataType);
            }

            public bool Equals(FieldInfo obj)
            {
                if (obj == null) return false;
                return string.Equals(fieldName, obj.fieldName)
                        && string.Equals(fieldDataType,obj.fieldDataType);
            }

            public sealed override bool Equals(object obj)
            {
                // An argument of any other type, or null, gives false instead of throwing.
                var other = obj as FieldInfo;
                return (other != null)
                        && this.Equals(other);
            }
        }

        /// <summary>
        /// One shared instance with empty name and type; it equals any FieldInfo built from two
        /// empty strings.
        /// </summary>
        internal static readonly FieldInfo defaultFieldInfo = new FieldInfo("", "");

        /// <summary>
        /// Matches exact lowercase names only: string-like types give "", date and time give the
        /// same fixed DateTime, and anything else, including null or "String", gives a boxed int 0.
        /// </summary>
        internal static object defaultValue(string t)
        {
            if (t == "string")
            {
                return "";
            }
            else if (t == "text")
            {
                return "";
            }
            else if (t == "guid")
            {
                return "";
            }
            else if (t == "char")
            {
                return "";
            }
            else if (t == "bstr")
            {
                return "";
            }
            else if (t == "date")
            {
                return new DateTime(1899, 12, 30);
            }
            else if (t == "time")
            {
                return new DateTime(1899, 12, 30);
            }
            else
                return 0;

        }
        public static string GetString(string connStr, string query) 
        {
            // None, meaning the command returned a null reference, becomes "".
            FSharpOption<Object> s = ExecuteScalar(connStr, query);
			if (s == null) { return "";}
			var obj = s.Value;
			if (obj != null)
			{
				var formattable = obj as System.IFormattable;
				if (formattable != null)
				{
					// Invariant formatting keeps output independent of the thread culture; for
					// example, 1.5 gives "1.5" and never "1,5".
					return formattable.ToString(null, CultureInfo.InvariantCulture);
				}
				return obj.ToString();
			}
			else
				return "";
        }
        /// <summary>
        /// Runs the query on its own connection. None (null) when it yields no value.
        /// </summary>
        internal static FSharpOption<object> ExecuteScalar(string connStr, string query)
        {
            // The using block disposes the Command once the scalar has been read; the query is
            // passed both to the constructor and to ExecuteScalar.
            using (var c = new Command(connStr, query))
            {
                var x = c.ExecuteScalar(query);
                // Only a null reference becomes None; any other object, DBNull included, is
                // wrapped in Some.
                return x == null ? null : FSharpOption<object>.Some(x);
            }
        }

        internal static string optionSql(string table, int userid)
        {
            // The table name is concatenated directly, while the other values are parameters. The
            // caller binds @Category and @Name, plus @UserID when userid is not zero. With userid
            // 0 the text ends "IDSAFUser IS NULL", so only rows with no user are selected.
            return "SELECT OptValue FROM " + table 
            + " WHERE Category = @Category AND Name = @Name AND IDSAFUser "
            + ((userid == 0)?"IS NULL":"= @UserID");
        }
    }
}
