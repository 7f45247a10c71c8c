/*
 * Keeps one process-wide SQL connection and transaction in static fields. Any code in the assembly
 * can read or replace them through plain properties, with no locking.
 */
using System.Data.SqlClient;

namespace Mellaria.SAF.SAFSQLClient
{
   public static class Globals
    {
        static SqlConnection _SAFConnection = null;
        internal static SqlConnection ActiveConnection
        {
            get => _SAFConnection;
            set => _SAFConnection = value; 
        }

        static SqlTransaction _SAFTransaction = null;
        internal static SqlTransaction ActiveTransaction
        {
            get => _SAFTransaction;
            set => _SAFTransaction = value;
        }
    }
}
