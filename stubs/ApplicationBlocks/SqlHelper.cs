// Stand-in for Microsoft.ApplicationBlocks.Data.SqlHelper (Data Access Application Block),
// written from the project's callers only: the seven overloads that SQLCommon.cs,
// LoginManager.cs and Report1_aspx.cs call (connection or connection string, CommandType,
// text, command timeout[, pre-script]). A passed connection is opened if closed and left
// open, so #temp tables live between calls; with a connection string each call opens and
// closes its own connection.
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace Microsoft.ApplicationBlocks.Data
{
    public static class SqlHelper
    {
        private static SqlCommand Command(SqlConnection connection, CommandType commandType, string commandText, int commandTimeout)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            SqlCommand cmd = new SqlCommand(commandText, connection);
            cmd.CommandType = commandType;
            cmd.CommandTimeout = commandTimeout;
            return cmd;
        }

        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText, int commandTimeout)
        {
            using (SqlCommand cmd = Command(connection, commandType, commandText, commandTimeout))
                return cmd.ExecuteNonQuery();
        }

        public static object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText, int commandTimeout)
        {
            using (SqlCommand cmd = Command(connection, commandType, commandText, commandTimeout))
                return cmd.ExecuteScalar();
        }

        public static XmlReader ExecuteXmlReader(SqlConnection connection, CommandType commandType, string commandText, int commandTimeout)
        {
            // Читатель держит соединение до своего закрытия: команда не освобождается здесь
            return Command(connection, commandType, commandText, commandTimeout).ExecuteXmlReader();
        }

        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, int commandTimeout)
        {
            using (SqlCommand cmd = Command(connection, commandType, commandText, commandTimeout))
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds;
            }
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, int commandTimeout)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
                return ExecuteScalar(cn, commandType, commandText, commandTimeout);
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, int commandTimeout)
        {
            return ExecuteDataset(connectionString, commandType, commandText, commandTimeout, null);
        }

        /// <summary>
        /// preScript (флаги сеанса, UserID.FlagsScripts) выполняется тем же соединением перед командой
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, int commandTimeout, string preScript)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                if (!string.IsNullOrEmpty(preScript))
                    ExecuteNonQuery(cn, CommandType.Text, preScript, commandTimeout);
                return ExecuteDataset(cn, commandType, commandText, commandTimeout);
            }
        }
    }
}
