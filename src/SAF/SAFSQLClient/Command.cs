/*
 * Keeps one SqlConnection and one SqlCommand, both opened in the constructor. Parameters are added
 * through the indexer setter, the AddParameter overloads or op_DynamicAssignment, and then an
 * Execute method runs the command. Execute treats the command text as a stored procedure name,
 * while ExecuteSQL and ExecuteScalar replace the text with a query and switch to Text. Close and
 * IDisposable.Dispose release the command and, when dispose is set, the connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace Mellaria.SAF.SAFSQLClient
{
    [Serializable]
    public class Command : IDisposable
    {
        /// <summary>
        /// Whether Close and Dispose also dispose conn; the shown constructor sets it to true.
        /// </summary>
        internal bool dispose;
        internal SqlConnection conn;
        internal SqlCommand cmd;

        /// <summary>
        /// Opens its own connection, closed by Close, and a command whose text is name.
        /// </summary>
        public Command(string connStr, string name)
        {
            this.conn = new SqlConnection(connStr);
            this.conn.Open();
            this.cmd = new SqlCommand(name, this.conn);
            this.dispose = true;
        }

        /// <summary>
        /// Lets Recordset run a reader on this command and its connection.
        /// </summary>
        internal SqlCommand InnerCommand
        {
            get
            {
                return this.cmd;
            }
        }

        public static void op_DynamicAssignment<T>(Command c, string name, T value)
        {
            c.cmd.Parameters.Add(new SqlParameter("@" + name, value));
        }

        [System.Runtime.CompilerServices.IndexerName("Parameter")]
        public Parameter this[string name]
        {
            get
            {
                // A name not in the collection yields a new Parameter instead of throwing, and the
                // lookup uses the name as given, @ prefix included.
                return this.cmd.Parameters.Contains(name) ? new Parameter(this.cmd.Parameters[name]) : new Parameter();
            }
            set
            {
                // The indexer's name is not used; the parameter goes in under its own
                // ParameterName.
                this.cmd.Parameters.Add(value.param);
            }
        }

        public Parameter get_ParameterByOrdinal(int i)
        {
            // When the first entry is @RETURN_VALUE, ordinals skip it: with [@RETURN_VALUE, @a,
            // @b], i = 0 gives @a and i = 1 gives @b; an i at or past Count gives an empty
            // Parameter.
            return i < this.cmd.Parameters.Count
                ? this.cmd.Parameters[0].ParameterName.Equals("@RETURN_VALUE") && i + 1 < this.cmd.Parameters.Count
                    ? new Parameter(this.cmd.Parameters[i + 1])
                    : new Parameter(this.cmd.Parameters[i])
                : new Parameter();
        }

        public void AddParameter(Parameter p)
        {
            this.cmd.Parameters.Add(p.param);
        }

        public void AddParameter(string name, TypeEnum typ, object value)
        {
            var x = new Parameter();
            x.param.ParameterName = name;
            x.Type = typ;
            x.Value = value;
            this.cmd.Parameters.Add(x.param);
        }

        public void AddParameter(string name, TypeEnum typ, int size, object value)
        {
            var x = new Parameter();
            x.param.ParameterName = name;
            x.Type = typ;
            x.param.Size = size;
            x.Value = value;
            this.cmd.Parameters.Add(x.param);
        }

        public void DeriveParameters()
        {
            // SqlCommandBuilder.DeriveParameters needs StoredProcedure type and an open
            // connection, which the constructor provides; it asks the server for the procedure
            // named by the command text and replaces the parameter collection.
            this.cmd.CommandType = CommandType.StoredProcedure;
            SqlCommandBuilder.DeriveParameters(this.cmd);
        }

        public void Execute()
        {
            this.cmd.CommandType = CommandType.StoredProcedure;
            // 14400 seconds is four hours.
            this.cmd.CommandTimeout = 14400;
            // Output and return-value parameters are filled once this returns, and can then be
            // read through the indexer.
            this.cmd.ExecuteNonQuery();
        }

        public void ExecuteSQL(string q)
        {
            // Execute and DeriveParameters leave CommandType at StoredProcedure, so it is set back
            // to Text here.
            this.cmd.CommandType = CommandType.Text;
            this.cmd.CommandText = q;
            this.cmd.CommandTimeout = 14400;
            this.cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar(string q)
        {
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = q;
            cmd.CommandTimeout = 14400;
            // Only the first column of the first row comes back; an empty result gives null.
            return cmd.ExecuteScalar();
        }

        public void Close()
        {
            // Same steps as IDisposable.Dispose.
            this.cmd.Dispose();
            if (this.dispose)
            {
                this.conn.Dispose();
            }
        }

        void IDisposable.Dispose()
        {
            this.cmd.Dispose();
            if (this.dispose)
            {
                this.conn.Dispose();
            }
        }
    }
}
