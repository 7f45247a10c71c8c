/*
 * Wraps a SqlParameter and exposes its name, value, direction, type and size through the library's
 * own enums. Direction is cast by number between DirectionEnum and ParameterDirection. Type goes
 * through toSqlDbType, and its getter searches back through that same mapping. The wrapped object
 * is either created here or passed in by internal code, which reads it back through the
 * SqlParameter property.
 */
using System.Data.SqlClient;

using System.Data;
using system = System;

namespace Mellaria
{

  namespace SAF
  {

    namespace SAFSQLClient
    {

      [system.Serializable()]
      public class Parameter
      {
        #region Private Data
        internal SqlParameter param;
        #endregion

        #region Constructors
        public Parameter()
        {
          this.param = new SqlParameter();
        }

        /// <summary>
        /// Wraps the given object itself, so every property change here is made on that same
        /// SqlParameter.
        /// </summary>
        internal Parameter(SqlParameter p)
        {
          this.param = p;
        }
        #endregion

        #region Properties
        public string Name
        {
          get
          {
            return this.param.ParameterName;
          }
          set
          {
            this.param.ParameterName = value;
          }
        }

        public object Value
        {
          get
          {
            return this.param.Value;
          }
          set
          {
            this.param.Value = value;
          }
        }

        public DirectionEnum Direction
        {
          get
          {
            // A plain cast, so each DirectionEnum member stands for the ParameterDirection with
            // the same underlying number.
            return (DirectionEnum)this.param.Direction;
          }
          set
          {
            this.param.Direction = (ParameterDirection)value;
          }
        }

        public TypeEnum Type
        {
          get
          {
            // Maps back through toSqlDbType, so TinyInt stands for both tiny int types; a SqlDbType
            // that no member maps to is cast as it is.
            foreach (TypeEnum t in system.Enum.GetValues(typeof(TypeEnum)))
              if (this.toSqlDbType(t) == this.param.SqlDbType)
                return t;
            return (TypeEnum)this.param.SqlDbType;
          }
          set
          {
            this.param.SqlDbType = this.toSqlDbType(value);
            // Precision 19 with scale 5 allows 14 digits before the point and 5 after; setting
            // another type later leaves these values in place.
            if (this.param.SqlDbType == SqlDbType.Decimal)
            {
              this.param.Precision = 19;
              this.param.Scale = 5;
            }
          }
        }

        public int Size
        {
          get
          {
            return this.param.Size;
          }
          set
          {
            this.param.Size = value;
          }
        }

        internal SqlParameter SqlParameter
        {
          get
          {
            return this.param;
          }
        }
        #endregion

        #region Utils
        /// <summary>
        /// Several members share one SqlDbType (TimeStamp maps like DateTime, and any unlisted
        /// member falls to NVarChar), and Enum.GetValues lists members by underlying value, so the
        /// Type getter returns the lowest such member, which need not be the one that was set.
        /// </summary>
        internal SqlDbType toSqlDbType(TypeEnum t)
        {
          switch (t)
          {
            case TypeEnum.Integer:
              return SqlDbType.Int;
            case TypeEnum.Float:
              return SqlDbType.Float;
            case TypeEnum.Money:
              return SqlDbType.Money;
            case TypeEnum.DateTime:
              return SqlDbType.DateTime;
            case TypeEnum.TinyInt:
            case TypeEnum.UnsignedTinyInt:
              return SqlDbType.TinyInt;
            case TypeEnum.Guid:
              return SqlDbType.UniqueIdentifier;
            case TypeEnum.Decimal:
              return SqlDbType.Decimal;
            case TypeEnum.TimeStamp:
              return SqlDbType.DateTime;
            case TypeEnum.VarChar:
              return SqlDbType.VarChar;
            case TypeEnum.NVarChar:
              return SqlDbType.NVarChar;
            case TypeEnum.NText:
              return SqlDbType.NText;
            case TypeEnum.VarBinary:
              return SqlDbType.VarBinary;
            default:
              return SqlDbType.NVarChar;
          }
        }
        #endregion
      }

    }
  }
}
