using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Xml;
using System.Collections.Specialized;
using Microsoft.ApplicationBlocks.Data;
using System.Security.Cryptography;
using System.Web.Security;
using WebDKS.Data.Sql;

namespace WebDKS
{
    /// <summary>
    /// Static helpers. Overloads taking a connection string open a fresh connection per call via
    /// NewSqlConnection and dispose it, so session state lasts only for that call.
    /// </summary>
    public class SQLCommon
    {
        #region Выполнение простых запросов

        #region Get...

        /// <summary>
        /// Получение строкового значения по запросу
        /// </summary>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Значение</returns>
        public static string GetScalar(string queryString)
        {
            return ExecuteScalar(UserID.ConnString, queryString);
        }

        /// <summary>
        /// Получение значения поля, с учетом переопределений, для объекта пользователя
        /// </summary>
        /// <param name="aObject">Хэш объекта</param>
        /// <param name="objectField">Поле объекта</param>
        /// <returns>Значение</returns>
        public static string GetUserObjectPropertyValue(string aObject, string objectField)
        {
            // Third argument 0 selects the user object, while the system variant passes null
            // instead.
            string query = string.Format("select dbo.get_val('{0}','{1}', 0)", EscapeSqlString(aObject), EscapeSqlString(objectField));
            return ExecuteScalar(query);
        }

        /// <summary>
        /// Получение значения поля, с учетом переопределений, для объекта пользователя
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="aObject">Хэш объекта</param>
        /// <param name="objectField">Поле объекта</param>
        /// <returns>Значение</returns>
        public static string GetUserObjectPropertyValue(SqlConnection sqlConnection, string aObject, string objectField)
        {
            string query = string.Format("select dbo.get_val('{0}','{1}', 0)", EscapeSqlString(aObject), EscapeSqlString(objectField));
            return ExecuteScalar(sqlConnection, query);
        }

        /// <summary>
        /// Получение значения поля, с учетом переопределений, для объекта системы
        /// </summary>
        /// <param name="aObject">Хэш объекта</param>
        /// <param name="objectField">Поле объекта</param>
        /// <returns>Значение</returns>
        public static string GetSystemObjectPropertyValue(string aObject, string objectField)
        {
            string query = string.Format("select dbo.get_val('{0}','{1}', null)", EscapeSqlString(aObject), EscapeSqlString(objectField));
            return ExecuteScalar(query);
        }

        /// <summary>
        /// Получение хеша объекта по ссылке на навигатор
        /// </summary>
        /// <param name="sNavLink">Ссылка на навигатор</param>
        /// <returns>Хеш объекта</returns>
        public static string GetObjectCodeByNavigatorLink(string sNavLink)
        {
            // The inner select must return at most one row. No matching navigator link yields
            // null.
            string query = string.Format("select code from s_objects where link=(select object from s_navigator where link='{0}')", EscapeSqlString(sNavLink));
            return ExecuteScalar(query);
        }

        /// <summary>
        /// Получение класса объекта по ссылке на навигатор
        /// </summary>
        /// <param name="sNavLink">Ссылка на навигатор</param>
        /// <returns>Класс объекта</returns>
        public static string GetObjectClassCodeByNavigatorLink(string sNavLink)
        {
            string query;
            // A numeric value is taken as a navigator link. Anything else is looked up as an
            // object code and escaped.
            if (Utils.IsNumber(sNavLink))
                query = string.Format("select code from s_objects where link=(select link_class from s_objects where link=(select object from s_navigator where link={0}))", sNavLink);
            else
                query = string.Format("select code from s_objects where link=(select link_class from s_objects where code='{0}')", EscapeSqlString(sNavLink));

            return ExecuteScalar(query);
        }

        /// <summary>
        /// Экранирование значения для строкового литерала SQL
        /// </summary>
        /// <param name="value">Значение</param>
        /// <returns>Экранированное значение</returns>
        private static string EscapeSqlString(string value)
        {
            // Doubling quotes keeps the value inside its '...' literal. Null passes through
            // unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion Get...

        public static void SQLCheckRegistration(SqlConnection sqlConnection)
        {
        }

        public static void CheckSQLUserError(SqlException ex)
        {
        }

        /// <summary>
        /// Корректировка сообщения в исключении
        /// </summary>
        /// <param name="ex">Исключение</param>
        private static void CorrectSqlExceptionHelpLink(SqlException ex)
        {
            foreach (SqlError er in ex.Errors)
            {
                // Appends one bracketed entry per SqlError, each ending in <br>, to whatever
                // HelpLink already holds.
                ex.HelpLink += string.Format("[PROC: {0}][LN: {1}][SL: {2}][MS: {3}]<br>", er.Procedure, er.LineNumber, er.Class, er.Message);
            }
        }

        /// <summary>
        /// Выдача соединения SQL
        /// </summary>
        /// <returns>Соединение SQL</returns>
        public static SqlConnection NewSqlConnection()
        {
            return NewSqlConnection(UserID.ConnString);
        }

        /// <summary>
        /// Выдача соединения SQL
        /// </summary>
        /// <param name="connectionString">Параметры подключения</param>
        /// <returns>Соединение SQL</returns>
        public static SqlConnection NewSqlConnection(string connectionString)
        {
            // Every connection handed out runs UserID.FlagsScripts first, so all later queries on
            // it start from those settings. The caller owns and must dispose it.
            SqlConnection sqlConnection = new SqlConnection(connectionString);
            SQLCheckRegistration(sqlConnection);
            ExecuteNonQuery(sqlConnection, UserID.FlagsScripts);
            return sqlConnection;
        }

        /// <summary>
        /// Выполнение простого запроса без результатов
        /// </summary>
        /// <param name="queryString">Строка запроса</param>
        public static void ExecuteNonQuery(string queryString)
        {
            ExecuteNonQuery(UserID.ConnString, queryString);
        }

        /// <summary>
        /// Выполнение простого запроса без результатов
        /// </summary>
        /// <param name="connectionString">Параметры подключения</param>
        /// <param name="queryString">Строка запроса</param>
        public static void ExecuteNonQuery(string connectionString, string queryString)
        {
            // The null literal binds to the params array itself, so no pre-scripts run.
            ExecuteNonQuery(connectionString, queryString, null);
        }

        /// <summary>
        /// Выполнение простого запроса без результатов
        /// </summary>
        public static void ExecuteNonQuery(string queryString, params StringCollection[] preScripts)
        {
            ExecuteNonQuery(UserID.ConnString, queryString, preScripts);
        }

        /// <summary>
        /// Выполнение простого запроса без результатов
        /// </summary>
        /// <param name="connectionString">Параметры подключения</param>
        /// <param name="queryString">Строка запроса</param>
        public static void ExecuteNonQuery(string connectionString, string queryString, params StringCollection[] preScripts)
        {
            // Pre-scripts and the query share one connection, so session settings and temporary
            // objects created by the pre-scripts are visible to the query.
            using (SqlConnection sqlConnection = NewSqlConnection(connectionString))
            {
                ExecuteNonQuery(sqlConnection, preScripts);
                ExecuteNonQuery(sqlConnection, queryString);
            }
        }

        /// <summary>
        /// Выполнение множества запросов без результатов
        /// </summary>
        /// <param name="sqlConnection">Соединение</param>
        /// <param name="preScripts">Множество запросов</param>
        public static void ExecuteNonQuery(SqlConnection sqlConnection, params StringCollection[] preScripts)
        {
            // A null array is a no-op, but a null element inside it throws NullReferenceException
            // in the inner loop.
            if (preScripts == null)
                return;

            foreach (StringCollection list in preScripts)
            {
                foreach (string script in list)
                {
                    ExecuteNonQuery(sqlConnection, script);
                }
            }
        }

        /// <summary>
        /// Выполнение простого запроса без результатов
        /// </summary>
        /// <param name="sqlConnection">Соединение</param>
        /// <param name="queryString">Строка запроса</param>
        public static void ExecuteNonQuery(SqlConnection sqlConnection, string queryString)
        {
            // A query rejected by Utils.IsStringEmpty is skipped without a round trip, which also
            // makes an empty UserID.FlagsScripts a no-op.
            if (Utils.IsStringEmpty(queryString))
                return;

            try
            {
                SqlHelper.ExecuteNonQuery(sqlConnection, CommandType.Text, queryString, UserID.CmdTimeout);
            }
            catch (SqlException ex)
            {
                // Order is the user-error check, then logging with the query text, then HelpLink
                // annotation, then rethrow to the caller.
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }
        }
        #endregion Выполнение простых запросов

        #region Выполнение запросов с SqlCommand

        /// <summary>
        /// Выполнение подготовленного запроса, добавляя к нему авторизацию и учет регистрации
        /// </summary>
        public static SqlCommand ExecuteSQLCommand(SqlConnection sqlConnection, SqlCommand sqlCommand)
        {
            try
            {
                // Any Connection and CommandTimeout the caller set are overwritten. The same
                // command is returned so output parameters can be read after execution.
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandTimeout = UserID.CmdTimeout;

                sqlCommand.ExecuteNonQuery();

                return sqlCommand;
            }
            catch (SqlException ex)
            {
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("Ошибка при выполнении запроса [{0} :: {1} :: {2}]", sqlCommand.CommandText, ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Выполнение подготовленного запроса, добавляя к нему авторизацию и учет регистрации
        /// </summary>
        public static SqlCommand ExecuteSQLCommand(SqlCommand sqlCommand)
        {
            return ExecuteSQLCommand(UserID.ConnString, sqlCommand);
        }

        /// <summary>
        /// Выполнение подготовленного запроса, добавляя к нему авторизацию и учет регистрации
        /// </summary>
        public static SqlCommand ExecuteSQLCommand(string connectionString, SqlCommand sqlCommand)
        {
            // The connection is disposed on return, but values already stored in the returned
            // command's parameters remain readable.
            using (SqlConnection sqlConnection = NewSqlConnection(connectionString))
            {
                return ExecuteSQLCommand(sqlConnection, sqlCommand);
            }
        }
        #endregion Выполнение запросов с SqlCommand

        #region Выполнение запросов с DataSet

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataTable ExecuteDataTable(string queryString)
        {
            return ExecuteDataTable(UserID.ConnString, queryString);
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="connectionString">Параметры подключения</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataTable ExecuteDataTable(string connectionString, string queryString)
        {
            using (SqlConnection sqlConnection = NewSqlConnection(connectionString))
            {
                return ExecuteDataTable(sqlConnection, queryString);
            }
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataTable ExecuteDataTable(SqlConnection sqlConnection, string queryString)
        {
            DataSet ds = SqlHelper.ExecuteDataset(sqlConnection, CommandType.Text, queryString, UserID.CmdTimeout);
            // Only the first result set is returned, and later ones are dropped. The result is
            // null when the batch produced none.
            if (ds == null || ds.Tables.Count == 0)
                return null;
            return ds.Tables[0];
        }
        #endregion Выполнение запросов с DataSet

        #region Выполнение запросов с множественными таблицами

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataSet ExecuteDataSet(string queryString)
        {
            return ExecuteDataSet(UserID.ConnString, queryString);
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="connectionString">Параметры подключения</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataSet ExecuteDataSet(string connectionString, string queryString)
        {
            return ExecuteDataSet(connectionString, queryString, null);
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataSet ExecuteDataSet(string queryString, params StringCollection[] preScripts)
        {
            return ExecuteDataSet(UserID.ConnString, queryString, preScripts);
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="connectionString">Параметры подключения</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataSet ExecuteDataSet(string connectionString, string queryString, params StringCollection[] preScripts)
        {
            using (SqlConnection sqlConnection = NewSqlConnection(connectionString))
            {
                return ExecuteDataSet(sqlConnection, queryString, preScripts);
            }
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataSet ExecuteDataSet(SqlConnection sqlConnection, string queryString)
        {
            return ExecuteDataSet(sqlConnection, queryString, null);
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static DataSet ExecuteDataSet(SqlConnection sqlConnection, string queryString, params StringCollection[] preScripts)
        {
            // Pre-script failures are logged by ExecuteNonQuery, outside this catch block.
            ExecuteNonQuery(sqlConnection, preScripts);

            try
            {
                DataSet ds = SqlHelper.ExecuteDataset(sqlConnection, CommandType.Text, queryString, UserID.CmdTimeout);

                return ds;
            }
            catch (SqlException ex)
            {
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Выполнение простого запроса с результатами DataSet
        /// </summary>
        public static DataSet ExecuteDataSet(SqlCommand sqlCommand, params StringCollection[] preScripts)
        {
            // Always uses UserID.ConnString. Pre-scripts run on the same connection before the
            // command.
            using (SqlConnection sqlConnection = NewSqlConnection(UserID.ConnString))
            {
                ExecuteNonQuery(sqlConnection, preScripts);
                return ExecuteDataSet(sqlConnection, sqlCommand);
            }
        }

        /// <summary>
        /// Выполнение простого запроса с результатами DataSet
        /// </summary>
        public static DataSet ExecuteDataSet(SqlConnection sqlConnection, SqlCommand sqlCommand)
        {
            try
            {
                DataSet ds = new DataSet();

                // Any Connection and CommandTimeout the caller set on the command are overwritten.
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandTimeout = UserID.CmdTimeout;
                // Fill opens a closed connection and closes it again, and each result set becomes
                // its own table.
                SqlDataAdapter da = new SqlDataAdapter(sqlCommand);
                da.Fill(ds);

                return ds;
            }
            catch (SqlException ex)
            {
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("Ошибка ExecuteDataSet(SqlConnection, out SqlCommand) [{0} :: {1}]", ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }
        }
        #endregion Выполнение запросов с множественными таблицами
        #region Выполнение запросов с XmlReader

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        private static XmlReader ExecuteXmlReader(SqlConnection sqlConnection, string queryString)
        {
            try
            {
                return SqlHelper.ExecuteXmlReader(sqlConnection, CommandType.Text, queryString, UserID.CmdTimeout);
            }
            catch (SqlException ex)
            {
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Выполнение простого запроса с результатами
        /// </summary>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static XmlDocument ExecuteXmlDocument(string queryString)
        {
            using (SqlConnection sqlConnection = NewSqlConnection(UserID.ConnString))
            {
                XmlDocument xmlDoc = new XmlDocument();
                // The document must be fully loaded inside both usings, since the reader streams
                // from the open connection.
                using (XmlReader xr = ExecuteXmlReader(sqlConnection, queryString))
                {
                    xmlDoc.Load(xr);
                }

                return xmlDoc;
            }
        }
        #endregion Выполнение запросов с XmlReader
        /// <summary>
        /// Выполнение простого запроса, вовращаещего единственное значение
        /// </summary>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static string ExecuteScalar(string queryString)
        {
            using (SqlConnection sqlConnection = NewSqlConnection(UserID.ConnString))
            {
                return ExecuteScalar(sqlConnection, queryString);
            }
        }

        /// <summary>
        /// Выполнение простого запроса, вовращаещего единственное значение
        /// </summary>
        /// <param name="connectionString">Параметры подключения</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static string ExecuteScalar(string connectionString, string queryString)
        {
            using (SqlConnection sqlConnection = NewSqlConnection(connectionString))
            {
                return ExecuteScalar(sqlConnection, queryString);
            }
        }

        /// <summary>
        /// Выполнение простого запроса, вовращаещего единственное значение
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="queryString">Строка запроса</param>
        /// <returns>Результаты запроса</returns>
        public static string ExecuteScalar(SqlConnection sqlConnection, string queryString)
        {
            try
            {
                object objRes = SqlHelper.ExecuteScalar(sqlConnection, CommandType.Text, queryString, UserID.CmdTimeout);

                // SQL NULL arrives as DBNull, whose ToString gives an empty string, while a query
                // returning no rows gives null. Trim also strips char(n) padding.
                return objRes != null ? objRes.ToString().Trim() : null;
            }
            catch (SqlException ex)
            {
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(string queryString)
        {
            return ExecuteDataSetByDataReader(UserID.ConnString, queryString, false);
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(string queryString, bool useTableIdx)
        {
            return ExecuteDataSetByDataReader(UserID.ConnString, queryString, useTableIdx);
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(string connectionString, string queryString)
        {
            return ExecuteDataSetByDataReader(connectionString, queryString, false);
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(string connectionString, string queryString, bool useTableIdx)
        {
            return ExecuteDataSetByDataReader(connectionString, queryString, useTableIdx, null);
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(string queryString, params StringCollection[] preScripts)
        {
            return ExecuteDataSetByDataReader(UserID.ConnString, queryString, false, preScripts);
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(string connectionString, string queryString, bool useTableIdx, params StringCollection[] preScripts)
        {
            using (SqlConnection sqlConnection = NewSqlConnection(connectionString))
            {
                ExecuteNonQuery(sqlConnection, preScripts);

                return ExecuteDataSetByDataReader(sqlConnection, queryString, useTableIdx);
            }
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(SqlConnection sqlConnection, string queryString)
        {
            SqlDataReader dr;

            try
            {
                // ExecuteReader needs sqlConnection to be open already, and nothing in this method
                // opens it.
                SqlCommand sc = new SqlCommand(queryString, sqlConnection);
                sc.CommandType = CommandType.Text;
                dr = sc.ExecuteReader();
            }
            catch (SqlException ex)
            {
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("SQL-ошибка при выполнении ExecuteDataSetByDataReader [{0} :: {1}]", ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }

            // Always passes false, so table names and field keys carry no index.
            return ExecuteDataSetByDataReader(dr, false);
        }

        /// <summary>
        /// Получает значения через DataReader
        /// </summary>
        /// <param name="sqlConnection">Соединение с БД</param>
        /// <param name="queryString">Запрос</param>
        public static DataSetInfo ExecuteDataSetByDataReader(SqlConnection sqlConnection, string queryString, bool useTableIdx)
        {
            SqlDataReader dr;
            // ExecuteReader needs sqlConnection to be open already, and nothing in this method
            // opens it.
            SqlCommand sc = new SqlCommand(queryString, sqlConnection);

            try
            {
                sc.CommandType = CommandType.Text;
                dr = sc.ExecuteReader();
            }
            catch (SqlException ex)
            {
                // Disposed here because the using below is never reached when ExecuteReader fails.
                sc.Dispose();
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("SQL-ошибка при выполнении ExecuteDataSetByDataReader [{0} :: {1}]", ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }

            // Command and reader are disposed only after every result set has been copied into
            // memory.
            using (sc)
            using (dr)
            {
                return ExecuteDataSetByDataReader(dr, useTableIdx);
            }
        }

        /// <summary>
        /// Счет значений через DataReader
        /// </summary>
        /// <param name="sqlDataReader">DataReader с данными</param>
        /// <returns>Результат чтения</returns>
        public static DataSetInfo ExecuteDataSetByDataReader(SqlDataReader sqlDataReader, bool useIdxTable)
        {
            // Объект результата чтения
            DataSetInfo result = new DataSetInfo();
            try
            {
                // Counts result sets. It is advanced only when useIdxTable names a table.
                int tableIdx = 0;
                // Если готовы результаты
                do
                {
                    // Таблица результата
                    DataTable dt = new DataTable();

                    DataTable tbl = sqlDataReader.GetSchemaTable();
                    for (int curCol = 0; curCol < sqlDataReader.FieldCount; curCol++)
                    {
                        // последовательно добавляем поля
                        string colName = string.Format("{0}", tbl.Rows[curCol]["ColumnName"]).ToLower();
                        SqlDbType colType = (SqlDbType)tbl.Rows[curCol]["ProviderType"];
                        System.Type colClass = (System.Type)tbl.Rows[curCol]["DataType"];
                        int colSize = (int)tbl.Rows[curCol]["ColumnSize"];

                        // The lowercased name without the index suffix goes into the table, so two
                        // columns whose names match after lowercasing throw
                        // DuplicateNameException.
                        dt.Columns.Add(colName, colClass);

                        // With useIdxTable the key carries the result-set index, so "id" in the
                        // third set becomes "id2". Without it, the first set declaring a name
                        // fixes its type and later ones are ignored.
                        colName = useIdxTable ? colName + tableIdx : colName;
                        if (!result.FieldTypes.Contains(colName))
                        {
                            // если поле еще не описано - добавляем запись
                            switch (colType)
                            {
                                case SqlDbType.Char:
                                case SqlDbType.VarChar:
                                    // Size comes from the schema's ColumnSize, e.g. "VarChar(50)".
                                    // Only Char and VarChar fill FieldSizes.
                                    result.FieldTypes.Add(colName, string.Format("{0}({1})", colType, colSize));
                                    if (!result.FieldSizes.Contains(colName))
                                        result.FieldSizes.Add(colName, colSize);
                                    break;
                                case SqlDbType.Decimal:
                                    object precision = tbl.Rows[curCol]["NumericPrecision"];
                                    object numericScale = tbl.Rows[curCol]["NumericScale"];
                                    // Built from NumericPrecision and NumericScale, e.g.
                                    // "Decimal(18,2)".
                                    result.FieldTypes.Add(colName, string.Format("{0}({1},{2})", colType, precision, numericScale));
                                    break;
                                case SqlDbType.DateTime:
                                default:
                                    // Stores the SqlDbType value itself, not text, so FieldTypes
                                    // mixes enum values with strings such as "VarChar(50)".
                                    result.FieldTypes.Add(colName, colType);
                                    break;
                            }
                        }
                    }

                    // Добавляем данные
                    while (sqlDataReader.Read())
                    {
                        // GetValues fills NULL columns with DBNull, and the array length matches
                        // the columns added above.
                        object[] row = new object[sqlDataReader.FieldCount];
                        sqlDataReader.GetValues(row);
                        dt.Rows.Add(row);
                    }

                    // Post-increment names the first table "0" and the next "1". Without
                    // useIdxTable the name is left as it is.
                    dt.TableName = useIdxTable ? "" + tableIdx++ : dt.TableName;

                    result.Data.Tables.Add(dt);
                } while (sqlDataReader.NextResult());

                return result;
            }
            catch (SqlException ex)
            {
                CheckSQLUserError(ex);
                Logger.ERROR(string.Format("SQL-ошибка при выполнении ExecuteDataSetByDataReader [{0} :: {1}]", ex.Procedure, ex.Number), ex);
                CorrectSqlExceptionHelpLink(ex);
                throw ex;
            }
        }
    }

    /// <summary>
    /// Информация о возвращаемом DataSet в полном формате
    /// </summary>
    public class DataSetInfo
    {
        /// <summary>
        /// Возвращаемые данные
        /// </summary>
        public System.Data.DataSet Data;

        /// <summary>
        /// Типы полей
        /// </summary>
        public Hashtable FieldTypes;

        /// <summary>
        /// Размер полей
        /// </summary>
        public Hashtable FieldSizes;

        /// <summary>
        /// All three start empty so readers can add entries without null checks.
        /// </summary>
        public DataSetInfo()
        {
            Data = new DataSet();
            FieldTypes = new Hashtable();
            FieldSizes = new Hashtable();
        }
    }
}
