/*
 * Holds the settings and state of one dictionary grid and prepares its data files on the server.
 * PrepareCallDictInfo may first load caller-supplied values into a session temp table, then reads
 * the grid's title and its shown, returned and target columns from get_CallDictInfo. PrepareSource
 * loads the rows from web_CallDict or, for the 'dynsel' dictionary, from Utils.LoadFilterData. It
 * adds selection and row-id columns, saves the full table and a filtered copy, and computes the
 * page count. Filtering combines a quick-search value matched across all columns with the user's
 * saved filter file, both expressed as DataTable.Select expressions.
 */
namespace WebDKS
{
    using Microsoft.ApplicationBlocks.Data;
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Web;

    [Serializable]
    public class DictionaryParameters
    {
        public string m_code;
        public string m_colHeaderShow;
        public string m_colToReturn;
        public string m_colToShow;
        public string m_control;
        public int m_countPages;
        public string m_dap;
        public string m_dictInfo;
        public string m_dictionaryCode;
        /// <summary>
        /// Raw 'name~value' pairs joined by ':', taken from WSCache under 'dictValues' plus m_rn.
        /// </summary>
        public string m_dictValues;
        public string m_elementsInto;
        public string m_endPeriodDate;
        public string m_endPeriodNumber;
        /// <summary>
        /// Set when the 'dynsel' filter is unavailable; the placeholder table then gets no checked
        /// or uniqueid column.
        /// </summary>
        public bool m_fixedGrid;
        public string m_links;
        public string m_linkPoints;
        public ArrayList m_columns;
        /// <summary>
        /// Base name of the saved full table; the filtered copy uses the same name plus '_f'.
        /// </summary>
        public string m_path;
        public string m_periodType;
        public string m_rn;
        public string m_startPeriodDate;
        public string m_startPeriodNumber;
        public string m_status;
        /// <summary>
        /// Maps each lowercased shown column to its header by position.
        /// </summary>
        public Hashtable m_titles;
        public string m_type;
        public string m_val;
        public string m_windTitle;

        /// <summary>
        /// cn must be open, and later work that reads #report_dictionary_values must use the same
        /// connection, because a local temp table is visible only in the session that created it.
        /// </summary>
        public void PrepareCallDictInfo(SqlConnection cn)
        {
            SqlCommand command = new SqlCommand("get_CallDictInfo", cn);
            this.m_dictValues = (string) WSCache.Get("dictValues" + this.m_rn);
            if (!string.IsNullOrEmpty(this.m_dictValues))
            {
                string str = "";
                string str2 = "";
                string str3 = "";
                // Each ':'-separated entry must split on '~' into exactly two parts; all others,
                // including empty entries, are skipped.
                foreach (string str4 in this.m_dictValues.Split(new char[] { ':' }))
                {
                    if (!string.IsNullOrEmpty(str4) && (str4.Split(new char[] { '~' }).Length == 2))
                    {
                        string str5 = str4.Split(new char[] { '~' })[0];
                        string str6 = str4.Split(new char[] { '~' })[1];
                        // Column names are bracket-quoted with ']' doubled, and values are quoted
                        // with single quotes doubled. For 'a~xy:b~1' the table gets [a] varchar(3)
                        // and [b] varchar(2), and the insert adds the row ('xy','1'); each column
                        // is one character wider than its value.
                        string columnName = "[" + str5.Replace("]", "]]") + "]";
                        str = str + string.Format("{0},", columnName);
                        str2 = str2 + string.Format("{0} varchar({1}),", columnName, str6.Length + 1);
                        str3 = str3 + string.Format("'{0}',", str6.Replace("'", "''"));
                    }
                }
                // Any earlier copy of the temp table on this connection is dropped first so the
                // create does not collide with it.
                SQLCommon.ExecuteNonQuery(cn, "exec DropTempTable '#report_dictionary_values'");
                SQLCommon.ExecuteNonQuery(cn, "create table #report_dictionary_values (" + str2.TrimEnd(new char[] { ',' }) + ")");
                string sqlString = "insert into #report_dictionary_values ({0}) values ({1})";
                string str8 = str.TrimEnd(new char[] { ',' });
                string str9 = str3.TrimEnd(new char[] { ',' });
                string str10 = string.Format(sqlString, str8, str9);
                SQLCommon.ExecuteNonQuery(cn, str10);
            }
            command.Parameters.Add("@cObjCode", SqlDbType.VarChar);
            command.Parameters["@cObjCode"].Value = this.m_dictionaryCode + ";" + this.m_dap;
            command.Parameters.Add("@cMode", SqlDbType.VarChar);
            command.Parameters["@cMode"].Value = "getClientInfo";
            command.Parameters.Add("@Title", SqlDbType.VarChar, 0xfe);
            command.Parameters["@Title"].Direction = ParameterDirection.Output;
            command.Parameters.Add("@ColToShow", SqlDbType.VarChar, 0x1f40);
            command.Parameters["@ColToShow"].Direction = ParameterDirection.Output;
            command.Parameters.Add("@ColHeadersToShow", SqlDbType.VarChar, 0x1f40);
            command.Parameters["@ColHeadersToShow"].Direction = ParameterDirection.Output;
            command.Parameters.Add("@ColToReturn", SqlDbType.VarChar, 0x1f40);
            command.Parameters["@ColToReturn"].Direction = ParameterDirection.Output;
            command.Parameters.Add("@ElementsInto", SqlDbType.VarChar, 0x1f40);
            command.Parameters["@ElementsInto"].Direction = ParameterDirection.Output;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = UserID.CmdTimeout;
            command.ExecuteNonQuery();
            // 'as string' turns a DBNull output into null, which the following lines replace with
            // an empty string; here the title and headers are lowercased too.
            this.m_windTitle = command.Parameters["@Title"].Value as string;
            this.m_colToShow = command.Parameters["@ColToShow"].Value as string;
            this.m_colToReturn = command.Parameters["@ColToReturn"].Value as string;
            this.m_elementsInto = command.Parameters["@ElementsInto"].Value as string;
            this.m_colHeaderShow = command.Parameters["@ColHeadersToShow"].Value as string;
            this.m_windTitle = (this.m_windTitle != null) ? this.m_windTitle.ToLower() : string.Empty;
            this.m_colToShow = (this.m_colToShow != null) ? this.m_colToShow.ToLower() : string.Empty;
            this.m_colToReturn = (this.m_colToReturn != null) ? this.m_colToReturn.ToLower() : string.Empty;
            this.m_colHeaderShow = (this.m_colHeaderShow != null) ? this.m_colHeaderShow.ToLower() : string.Empty;
            this.m_elementsInto = (this.m_elementsInto != null) ? this.m_elementsInto.ToLower() : string.Empty;
        }

        /// <summary>
        /// Needs m_colToShow and m_colHeaderShow already set, normally by PrepareCallDictInfo,
        /// unless the 'dynsel' branch replaces them.
        /// </summary>
        public void PrepareSource(SqlConnection cn)
        {
            // m_dictInfo takes priority over m_dictionaryCode as the control id, and every value
            // is escaped for its single-quoted literal.
            string queryString = string.Format("exec web_CallDict @ControlID='{0};{1}',@SessionID='{2}',@PageNo=1,@RowsPerPage=2,@PageMode='get'", EscapeLiteral(Utils.IsStringEmpty(this.m_dictInfo) ? this.m_dictionaryCode : this.m_dictInfo), EscapeLiteral(this.m_dap), EscapeLiteral(HttpContext.Current.Session.SessionID));
            using (DataSet set = SQLCommon.ExecuteDataSet(cn, queryString))
            {
                DataTable table;
                if (string.Equals(this.m_dictionaryCode, "dynsel"))
                {
                    DataSet set2 = Utils.LoadFilterData(this.m_code, this.m_type, this.m_links, this.m_periodType, this.m_startPeriodDate, this.m_startPeriodNumber, this.m_endPeriodDate, this.m_endPeriodNumber, this.m_status, this.m_linkPoints);
                    // Expects the rows plus a one-row settings table; the colToReturn setting
                    // fills both the return list and the target list.
                    if (set2.Tables.Count == 2)
                    {
                        table = set2.Tables[0];
                        this.m_colToShow = (string) set2.Tables[1].Rows[0]["colToShow"];
                        this.m_colHeaderShow = (string) set2.Tables[1].Rows[0]["colHeaderShow"];
                        this.m_elementsInto = (string) set2.Tables[1].Rows[0]["colToReturn"];
                        this.m_colToReturn = (string) set2.Tables[1].Rows[0]["colToReturn"];
                    }
                    else
                    {
                        // Any other result shape gives a one-row warning table and a fixed grid,
                        // so the later steps still have a column and a header to work with.
                        table = new DataTable();
                        DataColumn column = new DataColumn("achtung", typeof(string));
                        table.Columns.Add(column);
                        DataRow row = table.NewRow();
                        row["achtung"] = "Фильтр недоступен";
                        this.m_colToShow = "achtung";
                        this.m_colHeaderShow = "Предупреждение";
                        table.Rows.Add(row);
                        this.m_fixedGrid = true;
                    }
                }
                else
                {
                    table = set.Tables[0];
                }
                // Columns and headers are paired by position; a column listed twice makes
                // Hashtable.Add throw.
                this.m_columns = new ArrayList(this.m_colToShow.ToLower().Split(new char[] { ',' }));
                string[] strArray = this.m_colHeaderShow.Split(new char[] { ',' });
                this.m_titles = new Hashtable();
                for (int i = 0; i < this.m_columns.Count; i++)
                {
                    this.m_titles.Add(this.m_columns[i], strArray[i]);
                }
                if (!this.m_fixedGrid)
                {
                    // A 'checked' selection column is added only if the source lacks one, and
                    // 'uniqueid' holds each row's position from 0 to n-1, so rows stay
                    // identifiable after filtering.
                    if (table.Columns.IndexOf("checked") == -1)
                    {
                        table.Columns.Add("checked", typeof(bool));
                    }
                    table.Columns.Add("uniqueid", typeof(int));
                    for (int j = 0; j < table.Rows.Count; j++)
                    {
                        Utils.SaveInCell(table.Rows[j], "uniqueid", string.Format("{0}", j));
                    }
                }
                // File names include the user name, the dictionary code and m_rn, so separate
                // grids of the same user keep separate files.
                this.m_path = string.Format("dict_{0}_{1}_{2}", UserID.Current.Name, this.m_dictionaryCode, this.m_rn);
                DocumentFiles.SaveDTtoFile(table, this.m_path);
                using (DataTable table2 = FilterRecords(table, this.m_dictionaryCode, this.m_val, this.m_code))
                {
                    DocumentFiles.SaveDTtoFile(table2, this.m_path + "_f");
                    // Pages are rounded up: 45 filtered rows at 20 per page give 3, and no rows
                    // give 0.
                    this.m_countPages = (int) Math.Ceiling((double) (((float) table2.Rows.Count) / ((float) UserID.DocsInDictionary())));
                }
            }
        }

        /// <summary>
        /// Maps null to an empty string and doubles single quotes for use inside a T-SQL literal.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Joins the quick-search filter and the saved filter with AND when both exist, uses either
        /// alone otherwise, and returns the input table itself when neither applies. If Select
        /// rejects the expression, the unfiltered table is returned instead of an error. Matching
        /// rows are copied into a clone, so the result has the same schema but its own rows.
        /// </summary>
        private static DataTable FilterRecords(DataTable records, string dictionaryCode, string value, string apCode)
        {
            string str = StartupFilter(records, value);
            string str2 = MainFilter(records, OldFilter(dictionaryCode, apCode));
            string filterExpression = "";
            if (!Utils.IsStringEmpty(str) && !Utils.IsStringEmpty(str2))
            {
                filterExpression = string.Format("({0}) AND ({1})", str, str2);
            }
            if (!Utils.IsStringEmpty(str) && Utils.IsStringEmpty(str2))
            {
                filterExpression = str;
            }
            if (Utils.IsStringEmpty(str) && !Utils.IsStringEmpty(str2))
            {
                filterExpression = str2;
            }
            if (Utils.IsStringEmpty(filterExpression))
            {
                return records;
            }
            try
            {
                DataRow[] rowArray = records.Select(filterExpression);
                DataTable table = records.Clone();
                foreach (DataRow row in rowArray)
                {
                    table.Rows.Add(row.ItemArray);
                }
                return table;
            }
            catch (Exception)
            {
                return records;
            }
        }

        /// <summary>
        /// Rebuilds the filtered copy from the saved full table using only the saved filter, with
        /// no quick-search value.
        /// </summary>
        public static void FilterRecords(DictionaryParameters param)
        {
            using (DataTable table = Utils.TableData(param.m_path, false))
            {
                using (DataTable table2 = FilterRecords(table, param.m_dictionaryCode, "", param.m_code))
                {
                    DocumentFiles.SaveDTtoFile(table2, param.m_path + "_f");
                }
            }
        }

        /// <summary>
        /// Turns saved filter text such as 'name#ab;id#5;' into a Select expression. Only pieces
        /// before the last ';' count, so a final entry without a trailing ';' is ignored. Entries
        /// with an empty value, or naming a column the table lacks, are skipped.
        /// </summary>
        private static string MainFilter(DataTable allRecords, string stringFilter)
        {
            if (Utils.IsStringEmpty(stringFilter))
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            string[] strArray = stringFilter.Split(new char[] { ';' });
            int length = strArray.Length - 1;
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    string column = strArray[i].Split(new char[] { '#' })[0];
                    string value = strArray[i].Split(new char[] { '#' })[1];
                    if (!Utils.IsStringEmpty(value) && allRecords.Columns.Contains(column))
                    {
                        Type dataType = allRecords.Columns[column].DataType;
                        if (dataType == typeof(string))
                        {
                            // '_empty_' selects rows where the string is null or empty.
                            if (value == "_empty_")
                            {
                                builder.AppendFormat("({0} is null OR {0} = '') AND ", column, value);
                            }
                            else
                            {
                                string str2 = value.ToString();
                                // A value with neither a leading nor a trailing '%' is wrapped, so
                                // 'ab' becomes '%ab%'; 'ab%' or '%ab' is used as given for a
                                // prefix or suffix match.
                                if (str2.TrimEnd(new char[] { '%' }) == str2)
                                {
                                    if (str2.TrimStart(new char[] { '%' }) == str2)
                                    {
                                        str2 = "%" + str2.TrimStart(new char[] { '%' }).TrimEnd(new char[] { '%' }) + "%";
                                    }
                                }
                                builder.AppendFormat("{0} like '{1}' AND ", column, str2);
                            }
                        }
                        if (dataType == typeof(DateTime))
                        {
                            if (value.ToString() == "_empty_")
                            {
                                builder.AppendFormat("({0} is null) AND ", column, value);
                            }
                            else
                            {
                                builder.AppendFormat("{0} = '{1}' AND ", column, value);
                            }
                        }
                        // Only decimal, short, byte, int and long columns get numeric matching;
                        // columns of other types, such as bool or double, add no condition.
                        if ((((dataType == typeof(decimal)) || (dataType == typeof(short))) || ((dataType == typeof(byte)) || (dataType == typeof(int)))) || (dataType == typeof(long)))
                        {
                            if (value.ToString() == "_empty_")
                            {
                                builder.AppendFormat("({0} is null OR {0} = '0') AND ", column, value);
                            }
                            else
                            {
                                builder.AppendFormat("{0} = '{1}' AND ", column, value);
                            }
                        }
                    }
                }
            }
            // Each condition ends with ' AND '; removing the last four characters and trimming
            // turns '(x) AND ' into '(x)'.
            if (builder.Length > 3)
                return builder.Remove(builder.Length - 4, 4).ToString().Trim();
            else
                return builder.ToString();
        }

        /// <summary>
        /// Reads the saved filter from TempFolder/DICTIONARY/FILTER/{code}_{user}, with '_{apCode}'
        /// appended for 'dynsel'; the text is in the 'column#value;' form that MainFilter parses.
        /// </summary>
        public static string OldFilter(string dictionaryCode, string apCode)
        {
            string str = string.Format("{0}/DICTIONARY/FILTER/{1}_{2}", UserID.TempFolder,dictionaryCode,UserID.Current.Name);
            if (string.Equals(dictionaryCode, "dynsel"))
            {
                str = str + string.Format("_{0}", apCode);
            }
            return DocumentFiles.GetTextFromFile(str);
        }



        /// <summary>
        /// Builds an OR of matches across all columns: integer-typed columns test equality when the
        /// value parses as a long, and string columns use like '%value%'. For value '12' with int
        /// column id and string column name, the result is ([id] = 12) OR ([name] like '%12%'); a
        /// non-numeric value matches only string columns.
        /// </summary>
        private static string StartupFilter(DataTable allRecords, string value)
        {
            if (Utils.IsStringEmpty(value))
            {
                return "";
            }
            string str = "";
            long number;
            foreach (DataColumn column in allRecords.Columns)
            {
                // The test runs on the lowercased type name, so System.Int16, Int32, Int64 and the
                // unsigned integer types all contain 'int'.
                if ((column.DataType.ToString().ToLower().IndexOf("int") != -1) && long.TryParse(value, out number))
                {
                    str = str + string.Format("([{0}] = {1}) OR ", column.ColumnName, value);
                }
                if (column.DataType.ToString().ToLower().IndexOf("string") != -1)
                {
                    str = str + string.Format("([{0}] like '%{1}%') OR ", column.ColumnName, value.Replace("'", "''"));
                }
            }
            // Remove drops the trailing 'OR ', and Trim removes the space left before it.
            if (str.Length > 2)
            {
                return str.Remove(str.Length - 3).Trim();
            }
            return str;
        }
    }
}
