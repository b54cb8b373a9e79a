/*
 * A saved report selection: its period settings and the form, table and column links it covers,
 * loaded from report_selection. It also builds the SQL that shows its tree, prints it and saves
 * it. Link values reach SQL text only through SqlLink, which lets through integers alone. Print
 * and Save take a '@'-separated string whose first part is '|'-separated "form,table,column"
 * triples; GetLinksFromTriLinks splits these into the temp lists, and Save moves those into forms,
 * tables and columns after it succeeds.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;

namespace WebDKS
{
    // описывает выборку
    [Serializable]
    public class Selection
    {
        string m_link;
        /// <summary>
        /// наименование
        /// </summary>
        public string name;
        /// <summary>
        /// идентификатор
        /// </summary>
        public string sid;
        /// <summary>
        /// Тип периода 0 - квартал, 1 год - год
        /// </summary>
        public string period_type;
        /// <summary>
        /// Год выборки
        /// </summary>
        public string period_year;
        /// <summary>
        /// Номер периода
        /// </summary>
        public string period_number;
        /// <summary>
        /// Вид документов (0-отчет 1-свод)
        /// </summary>
        public string svod;
        /// <summary>
        /// Слово состояния
        /// </summary>
        public string status;
        /// <summary>
        /// forms, tables and columns hold distinct link strings added by PrepareLinks.
        /// </summary>
        public ArrayList forms;
        public ArrayList tables;
        public ArrayList columns;
        /// <summary>
        /// Temp lists are refilled by each GetLinksFromTriLinks call, with duplicates kept.
        /// </summary>
        public ArrayList tempforms;
        public ArrayList temptables;
        public ArrayList tempcolumns;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="link">идентификатор выборки</param>
        public Selection(string link)
        {
            m_link = link;
            forms = new ArrayList();
            tables = new ArrayList();
            columns = new ArrayList();
            tempforms = new ArrayList();
            temptables = new ArrayList();
            tempcolumns = new ArrayList();
            // The query runs for every link, but rows are read only when link is not "0"; a
            // non-integer link becomes NULL in the query.
            string query = string.Format("select * from report_selection where link={0}", SqlLink(link));
			using (DataSet ds = SQLCommon.ExecuteDataSet(query))
			{
				if (link != "0")
				{
					#region костыли программы
					// A missing dataset, table or row all raise the same exception.
					if (ds == null)
					{
						throw new Exception("Сервер не вернул данные выборки.");
					}
					if (ds.Tables.Count == 0)
					{
						throw new Exception("Сервер не вернул данные выборки.");
					}
					if (ds.Tables[0].Rows.Count == 0)
					{
						throw new Exception("Сервер не вернул данные выборки.");
					}
					#endregion
					DataRow row = ds.Tables[0].Rows[0];
					sid = row["sid"].ToString();
					name = row["name"].ToString();
					period_type = row["period_type"].ToString();
					period_year = row["period_year"].ToString();
					period_number = row["period_number"].ToString();
					svod = row["svod"].ToString();
					status = row["status"].ToString();
					PrepareLinks();
				}
				else
				{
					// Link "0" stands for a new selection: it gets fixed defaults, sid stays null
					// and the link lists stay empty.
					name = "Новая выборка";
					period_type = "1";
					period_year = "2007";
					period_number = "1";
					svod = "0";
					status = "63";
				}
			}
        }

        /// <summary>
        /// Any value int.TryParse accepts comes back as plain digits, " 12" gives "12"; anything
        /// else, such as "12a", becomes the literal NULL.
        /// </summary>
        private static string SqlLink(string value)
        {
            int res;
            if (int.TryParse(value, out res)) return res.ToString();
            return "NULL";
        }

		/// <summary>
		/// All six values go through SqlLink, so a non-numeric period field is sent as NULL.
		/// </summary>
		public DataSet GetSelectionNodes(string link)
		{
			string query = string.Format("EXEC RM_REPORT_TREE @varKSnLINK_SELF={0},@varKSnPERIODIC={1},@varKSnYEAR={2},@varKSnPeriodNumeric={3},@varKSnSvod={4},@varKSnStatus={5}",
			                                 SqlLink(link),
			                                 SqlLink(period_type),
			                                 SqlLink(period_year),
			                                 SqlLink(period_number),
			                                 SqlLink(svod),
			                                 SqlLink(status));
			return SQLCommon.ExecuteDataSet(query);
		}
		
        /// <summary>
        /// Adds to the existing lists without clearing them; Contains compares strings, so each
        /// link appears once per list.
        /// </summary>
        public void PrepareLinks()
        {
        	string query = string.Format("select RF.Link_Form as link_f, RT.Link_Table as link_t, RC.Link_Col as link_c "
				+ " from report_selection_links as RSL inner join report_coloumns as RC "
				+ " on RSL.link_c = RC.Link_Col inner join report_tables as RT "
				+ " on RT.Link_Table = RC.Link_Table inner join report_forms as RF "
				+ " on RF.Link_Form = RT.Link_Form where link_up = {0}"
					, SqlLink(m_link));
			using (DataSet ds = SQLCommon.ExecuteDataSet(query))
			{
				if (ds == null)
				{
					return;
				}
				if (ds.Tables.Count == 0)
				{
					return;
				}
				foreach (DataRow row in ds.Tables[0].Rows)
				{
					if (row["link_f"] != null)
					{
						if (!forms.Contains(row["link_f"].ToString()))
							forms.Add(row["link_f"].ToString());
					}
					if (row["link_t"] != null)
					{
						if (!tables.Contains(row["link_t"].ToString()))
							tables.Add(row["link_t"].ToString());
					}
					if (row["link_c"] != null)
					{
						if (!columns.Contains(row["link_c"].ToString()))
							columns.Add(row["link_c"].ToString());
					}
				}
			}
        }

        /// <summary>
        /// "1,2,3|4,5,6" fills the temp lists with [1,4], [2,5] and [3,6] and returns "3,6,". A
        /// part without exactly three fields is skipped, and the temp lists are cleared first.
        /// </summary>
        private string GetLinksFromTriLinks(string links)
        {
            tempforms.Clear();
            temptables.Clear();
            tempcolumns.Clear();

            string res = "";
            string[] tmplinks = links.Split(new char[]{'|'});
            foreach (String line in tmplinks)
            {
                string[] tmpl = line.Split(new char[] {','});

                // Only full triples count, so an empty or malformed part adds nothing.
                if(tmpl.Length != 3) continue;
                res = res + tmpl[2] + ",";
                tempforms.Add(tmpl[0]);
                temptables.Add(tmpl[1]);
                tempcolumns.Add(tmpl[2]);
            }
            return res;
        }

		/// <summary>
		/// Returns null when links is empty, does not have exactly five '@' parts, or yields no
		/// column; only the first part is used. Each column is queued as a BufferPush into
		/// REPORT_COL_LINK_CHECKED, and the queue goes to SQLCommon with the query.
		/// </summary>
		public DataSet Print(string name, int period_type, int year, int period_number, int svod, int mask, string links)
		{
			if (links == "") return null;
			string[] fullLinks = links.Split(new char[] {'@'});
			if (fullLinks.Length != 5) return null;
			links = GetLinksFromTriLinks(fullLinks[0]);
			string selectedColumns = links.TrimEnd(new char[] { ',' });
			string[] arrColumns = selectedColumns.Split(new char[] {','});
			// With no valid triple, links is "" and Split returns one empty element, caught by the
			// second test.
			if (arrColumns.Length == 0 || (arrColumns.Length == 1 && arrColumns[0] == ""))
			{
				Logger.INFO("Попытка печатать пустую выборку");
				return null;
			}

			StringCollection cmds = new StringCollection();
			cmds.Add("exec BufferClear");
			foreach (String line in arrColumns)
			{
				cmds.Add(string.Format("EXEC BufferPush {0},'REPORT_COL_LINK_CHECKED' ", SqlLink(line)));
			}
			try
			{
				string query = string.Format("rm_report_selection  @varKSnYEAR={0}, @varKSnPERIODIC={1}, @varKSnPeriod_Numeric={2}, @varKSnStatus={3}, @varKSnSvod={4}", year, period_type, period_number, mask, svod);
				return SQLCommon.ExecuteDataSet(query, cmds);
			}
			catch (Exception exc)
			{
				Logger.ERROR(exc);
				throw exc;
			}
		}
		
		/// <summary>
		/// ("3,6,", "B") gives "exec BufferClear 'B' EXEC BufferPush 3, 'B' EXEC BufferPush 6, 'B'
		/// "; empty input gives "", so that buffer is not even cleared.
		/// </summary>
		private string QueryBufferSQL(string links, string bufferName) {
			if (links == "") return "";
			string selectedLinks = links.TrimEnd(new char[] { ',' });
			string[] selected = selectedLinks.Split(new char[] { ',' });
			string res = string.Format("exec BufferClear '{0}' ", bufferName);
			foreach (String line in selected) {
				res += string.Format("EXEC BufferPush {0}, '{1}' ", SqlLink(line), bufferName);
			}
			return res;
		}
		

        /// <summary>
        /// Сохранение выборки
        /// </summary>
        /// <param name="name">имя выборки</param>
        /// <param name="period_type">тип периода</param>
        /// <param name="year">год</param>
        /// <param name="period_number">период</param>
        /// <param name="svod">тип документов</param>
        /// <param name="links">ссылки на выбранные узлы</param>
       public void Save(string name, int period_type, int year, int period_number, int svod, int mask, string links)
        {
        	// The parts after the triples are, in order, checked tables, checked forms, expanded
        	// tables and expanded forms, each comma-separated.
        	if (links == "") return;
        	string[] fullLinks = links.Split(new char[] {'@'});
            links = GetLinksFromTriLinks(fullLinks[0]);
			string selectedTables = fullLinks[1].TrimEnd(new char[] { ',' });
			string selectedForms = fullLinks[2].TrimEnd(new char[] { ',' });
			string colspan = fullLinks[3].TrimEnd(new char[] { ',' });
			string rowspan = fullLinks[4].TrimEnd(new char[] { ',' });
            // All five buffers are filled in one batch on this connection before
            // RM_SAVE_REPORT_TREE is executed.
            string query = QueryBufferSQL(links, "REPORT_COL_LINK_CHECKED_SAVE")
            	         + QueryBufferSQL(selectedTables, "REPORT_TAB_LINK_CHECKED_SAVE")
            	         + QueryBufferSQL(selectedForms, "REPORT_FRM_LINK_CHECKED_SAVE")
				         + QueryBufferSQL(colspan, "REPORT_TAB_LINK_EXPANDED_SAVE")
				         + QueryBufferSQL(rowspan, "REPORT_FRM_LINK_EXPANDED_SAVE");
			using (SqlConnection cn = SQLCommon.NewSqlConnection())
			{
				SqlCommand cmd = new SqlCommand(query, cn);
				try
				{
					cmd.ExecuteNonQuery();
					cmd = new SqlCommand("RM_SAVE_REPORT_TREE", cn);
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandTimeout = UserID.CmdTimeout;
					// @cListCol and @cListRow are sent as empty strings below.
					cmd.Parameters.Add(new SqlParameter("@new_link", System.Data.SqlDbType.Int));
					cmd.Parameters["@new_link"].Direction = System.Data.ParameterDirection.Output;
					cmd.Parameters.Add(new SqlParameter("@selname", System.Data.SqlDbType.VarChar, 200));
					cmd.Parameters["@selname"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@selname"].Value = name;
					cmd.Parameters.Add(new SqlParameter("@link_sel", System.Data.SqlDbType.Int));
					cmd.Parameters["@link_sel"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@link_sel"].Value = m_link;
					cmd.Parameters.Add(new SqlParameter("@varKSnYEAR", System.Data.SqlDbType.Int));
					cmd.Parameters["@varKSnYEAR"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@varKSnYEAR"].Value = year;
					cmd.Parameters.Add(new SqlParameter("@varKSnPERIODIC", System.Data.SqlDbType.Int));
					cmd.Parameters["@varKSnPERIODIC"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@varKSnPERIODIC"].Value = period_type;
					cmd.Parameters.Add(new SqlParameter("@varKSnPeriodNumeric", System.Data.SqlDbType.Int));
					cmd.Parameters["@varKSnPeriodNumeric"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@varKSnPeriodNumeric"].Value = period_number;
					cmd.Parameters.Add(new SqlParameter("@varKSnStatus", System.Data.SqlDbType.Int));
					cmd.Parameters["@varKSnStatus"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@varKSnStatus"].Value = mask;
					cmd.Parameters.Add(new SqlParameter("@cListCol", System.Data.SqlDbType.VarChar, 1000));
					cmd.Parameters["@cListCol"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@cListCol"].Value = "";
					cmd.Parameters.Add(new SqlParameter("@cListRow", System.Data.SqlDbType.VarChar, 1000));
					cmd.Parameters["@cListRow"].Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters["@cListRow"].Value = "";
					cmd.ExecuteNonQuery();
					// Clears REPORT_COL_LINK_CHECKED, the buffer Print fills; the _SAVE buffers
					// are left as they are.
					cmd = new SqlCommand("exec BufferClear 'REPORT_COL_LINK_CHECKED'", cn);
					cmd.ExecuteNonQuery();
					// Reached only when every command succeeded. From here the public lists are
					// the same objects as the temp lists, so a later GetLinksFromTriLinks call,
					// which clears the temp lists, also empties forms, tables and columns.
					this.forms = tempforms;
					this.tables = temptables;
					this.columns = tempcolumns;
				}
				catch (Exception e){throw e;}
			}
        }

    }
}
