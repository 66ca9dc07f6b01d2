using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Tiger.Common
{
    /// <summary>
    /// SQL Server access of the company library. Each call opens and closes its own connection;
    /// errors go up to the caller.
    /// </summary>
    public static class DBClient
    {
        /// <summary>
        /// Fills a DataSet from a text command, one table a result set.
        /// </summary>
        public static DataSet GetDBData(string sql, string conn)
        {
            using (SqlConnection connection = new SqlConnection(conn))
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connection))
            {
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
        }

        /// <summary>
        /// Runs a text command.
        /// </summary>
        public static int NonQuery(string sql, string conn)
        {
            return Execute(sql, CommandType.Text, null, conn);
        }

        /// <summary>
        /// Runs a stored procedure on the default connection, appSettings SQLConnection.
        /// </summary>
        public static int NonQuery(string proc, SqlParameter[] parameters)
        {
            return NonQuery(proc, parameters, ConfigurationManager.AppSettings["SQLConnection"]);
        }

        /// <summary>
        /// Runs a stored procedure.
        /// </summary>
        public static int NonQuery(string proc, SqlParameter[] parameters, string conn)
        {
            return Execute(proc, CommandType.StoredProcedure, parameters, conn);
        }

        private static int Execute(string text, CommandType type, SqlParameter[] parameters, string conn)
        {
            using (SqlConnection connection = new SqlConnection(conn))
            using (SqlCommand command = new SqlCommand(text, connection))
            {
                command.CommandType = type;
                if (parameters != null)
                    command.Parameters.AddRange(parameters);
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }
    }
}
