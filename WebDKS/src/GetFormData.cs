/*
 * Builds a catalogue of reports for a budget key and routes each data request to the builder that
 * matches the report. GetAllReportsTable merges rows from EBUDGET_REPORTS_LIST, the two entries of
 * m_clientReportsList and one new row per report table of each form's newest saved form into one
 * DataTable, cached in WSCache under "EBUDGET_REPORTS_" plus the key. GetAllReportsJson groups
 * that table by form code and writes it out as JSON text. GetData finds a report in the same table
 * and routes it by LINK range to a built-in summary, a stored procedure or the form-table reader.
 * The builders write period, name and form code back into the FormParameters they receive, so
 * callers read those fields after the call.
 */
using System.Globalization;
using System.Text;
using System.Web;

namespace WebDKS
{
	#region Using Directives
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Linq;

	#endregion

	public static class GetFormData
	{
		#region Вспомогательные методы

		/// <summary>
		/// Maps period type "3" to "2" and "5", "6" or "7" to "4", and returns any other value
		/// unchanged. The result is passed to GetPeriodNumber, which only handles "4" and "2".
		/// </summary>
		private static string GetMinPeriodType(string periodType)
		{
			switch (periodType)
			{
				case "3":
					return "2";
				case "5":
					return "4";
				case "6":
					return "4";
				case "7":
					return "4";
				default:
					return periodType;
			}
		}

		/// <summary>
		/// For type "4" this returns the month (1–12). For type "2" it returns (month + 2) / 3 with
		/// integer division, so August (8) gives 10 / 3 = 3 and March gives 5 / 3 = 1. Every other
		/// type gives "1".
		/// </summary>
		private static string GetPeriodNumber(DateTime dateTime, string periodType)
		{
			switch (periodType)
			{
				case "4":
					return dateTime.Month.ToString();
				case "2":
					return ((dateTime.Month + 2) / 3).ToString();
				default:
					return "1";
			}
		}

		/// <summary>
		/// Получить КБП из текста ББ_ВИД
		/// </summary>
		/// <param name="kbpBudg"></param>
		/// <returns></returns>
		private static string GetKbp(this string kbpBudg)
		{
			// Split always returns at least one element, so index 0 is the text before the first
			// underscore, or the whole string if there is none: "123_45" gives "123" and "123"
			// gives "123".
			if (!string.IsNullOrEmpty(kbpBudg))
			{
				return kbpBudg.Split('_')[0];
			}
			// A null or empty key gives null, and GetAllReportsTable then looks up no department
			// for it.
			return null;
		}

		/// <summary>
		/// Получить код вида из текста ББ_ВИД
		/// </summary>
		/// <param name="kbpBudg"></param>
		/// <returns></returns>
		private static string GetOutcode(this string kbpBudg)
		{
			if (string.IsNullOrEmpty(kbpBudg))
			{
				return null;
			}

			// RemoveEmptyEntries drops empty pieces, so "123__45" gives ["123","45"] and returns
			// "45", while "_45" gives only ["45"] and returns null below.
			var kbps = kbpBudg.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

			// A key with no second non-empty piece has no kind code.
			if (kbps.Length <= 1)
			{
				return null;
			}

			return kbps[1];
		}

		/// <summary>
		/// Список форм отчетности, для которых существуют клиентские реализации заполнения форм или построения отчетов
		/// формат строки массива: Код отчета, Имя отчета, Код формы, Тип отчетного периода.
		/// </summary>
		private static readonly string[][] m_clientReportsList =
		{
			new[] { "1", "Суммарно", "0503317M", "4" },
			new[] { "2", "Суммарно (Конс. бюджет)", "0503317M", "4" },
		};

		#endregion Вспомогательные методы

		/// <summary>
		/// Builds the report catalogue. Client rows, list rows and form-table rows share one LINK
		/// column, and GetData routes requests by the range that LINK falls in.
		/// </summary>
		public static DataTable GetAllReportsTable(string kbpBudg)
		{
			// The cache is checked only for a non-empty key, so a null or empty key rebuilds the
			// table on every call, although the table is still stored below under the bare prefix.
			if (!string.IsNullOrEmpty(kbpBudg) && WSCache.Get(string.Format(@"EBUDGET_REPORTS_{0}", kbpBudg)) != null)
			{
				return (DataTable)WSCache.Get(string.Format(@"EBUDGET_REPORTS_{0}", kbpBudg));
			}

			var table = SQLCommon.ExecuteDataTable(@"select * from [dbo].[EBUDGET_REPORTS_LIST]");
			// These six columns are filled only on rows whose FORM_CODE matches a form with at
			// least one saved form. On every other row they stay DBNull.
			table.Columns.Add(new DataColumn("LINK_FORM", typeof(string)));
			table.Columns.Add(new DataColumn("LINK_SAVED_FORM", typeof(string)));
			table.Columns.Add(new DataColumn("LINK_TABLE", typeof(string)));
			table.Columns.Add(new DataColumn("YEAR", typeof(string)));
			table.Columns.Add(new DataColumn("PERIOD_NUMBER", typeof(string)));
			table.Columns.Add(new DataColumn("FORM_NAME", typeof(string)));
			int linkCounter = 1;

			// Column 0 of each entry is never read, because LINK comes from the counter. Since the
			// loop runs backwards, the second entry gets LINK 1 and the first gets LINK 2. These
			// are the values GetData switches on.
			for (int i = m_clientReportsList.Length - 1; i >= 0; i--)
			{
				var clientReport = m_clientReportsList[i];

				var rowClientReports = table.NewRow();
				rowClientReports[@"LINK"] = linkCounter++;
				rowClientReports[@"NAME"] = clientReport[1];
				rowClientReports[@"FORM_CODE"] = clientReport[2];
				rowClientReports[@"PERIOD_TYPE"] = clientReport[3];
				table.Rows.Add(rowClientReports);
			}

			// Rows added for form tables are numbered from 2000 up, which keeps them out of the
			// ranges GetData sends to the built-in summaries (below 1000) and to GetSqlTable
			// (1000–1999).
			linkCounter = 2000;

			//Формы
			using (var sqlConnection = SQLCommon.NewSqlConnection())
			{
                var i_report_forms = SQLCommon.ExecuteDataTable(sqlConnection, @"select * from i_report_forms"); 
				var report_tables = SQLCommon.ExecuteDataTable(sqlConnection, @"select * from report_tables");
							
				// ExecuteScalar on "select *" takes the first column of the first departments row
				// for the key's first part. Single quotes are doubled so they stay inside the SQL
				// literal.
				var budg = string.IsNullOrEmpty(GetKbp(kbpBudg))
									? null
									: SQLCommon.ExecuteScalar(sqlConnection, string.Format(@"select * from departments where budg = '{0}'", GetKbp(kbpBudg).Replace("'", "''")));
				// This value stays null when no department was found.
				var linkSvod = string.IsNullOrEmpty(budg)
					   ? null
					   : SQLCommon.ExecuteScalar(sqlConnection, string.Format(@"select link_report_budg from report_svod_tree where link_report_org = {0}", budg));

				// When the key has a kind part, its lookup in kl_budg_type replaces linkSvod, even
				// if no department was found.
				if (!string.IsNullOrEmpty(GetOutcode(kbpBudg)))
				{
					linkSvod = SQLCommon.ExecuteScalar(sqlConnection,
						string.Format(@"select link from dbo.kl_budg_type where outcode = '{0}'", GetOutcode(kbpBudg).Replace("'", "''")));
				}

				// получить все сохранённые формы отчётности для бюджета
				string sqlSavedForms = @"select * from report_saved_forms where IsRO in (2,4,5) and del = 0";

				// The organisation and svod filter is added only when both values were found.
				// Otherwise every non-deleted saved form with IsRO 2, 4 or 5 is considered.
				if (!string.IsNullOrEmpty(budg) && !string.IsNullOrEmpty(linkSvod))
				{
					sqlSavedForms += string.Format(@" and link_organization = {0} and link_type_svod = {1}", budg, linkSvod);
				}

				// Ascending order matters because the loop below overwrites entries by LINK_FORM.
				// Each form link therefore ends up with the saved form that has the latest
				// BEGIN_DATE.
				sqlSavedForms += " order by Begin_Date asc";

				var savedForms = SQLCommon.ExecuteDataTable(sqlConnection, sqlSavedForms);
				var savedFormsDictionary = new Dictionary<int, SavedFormDescription>();
				foreach (DataRow dr in savedForms.Rows)
				{
					// These direct casts need non-null int and DateTime values, and a DBNull here
					// throws InvalidCastException.
					var formLink = (int)dr["LINK_FORM"];
					var savedFormLink = (int)dr["LINK_SAVED_FORM"];
					var beginDate = (DateTime)dr["BEGIN_DATE"];
					var periodType = dr["PERIOD_TYPE"].ToString();

					var savedForm = new SavedFormDescription
										{
											SavedFormLink = savedFormLink,
											BeginDate = beginDate,
											PeriodType = periodType
										};
					if (savedFormsDictionary.ContainsKey(formLink))
					{
						savedFormsDictionary[formLink] = savedForm;
					}
					else
					{
						savedFormsDictionary.Add(formLink, savedForm);
					}
				}

				var formsDictionary = new Dictionary<string, ReportForm>();
				// Only forms with a saved form take part. Several form links can share one CODE,
				// and for each code the form whose saved form begins latest is kept.
				foreach (DataRow dr in i_report_forms.Rows)
				{
					var formCode = dr["CODE"].ToString();
					var formLink = (int)dr["LINK_FORM"];

					if (savedFormsDictionary.ContainsKey(formLink))
					{
						var form = new ReportForm
						{
							Name = dr["NAME"].ToString(),
							FormLink = formLink,
							LastSavedForm = savedFormsDictionary[formLink]
						};

						if (!formsDictionary.ContainsKey(formCode))
						{
							formsDictionary.Add(formCode, form);
						}
						else
						{
							// Only a strictly later date replaces the current form, so on equal
							// dates the first i_report_forms row stays.
							if (DateTime.Compare(form.LastSavedForm.BeginDate, formsDictionary[formCode].LastSavedForm.BeginDate) > 0)
							{
								formsDictionary[formCode] = form;
							}
						}
					}
				}

				foreach (var formCode in formsDictionary.Keys)
				{
					if (formsDictionary.ContainsKey(formCode) && formsDictionary[formCode] != null)
					{
						int formLink = formsDictionary[formCode].FormLink;
						int savedFormLink = formsDictionary[formCode].LastSavedForm.SavedFormLink;
						var beginDate = formsDictionary[formCode].LastSavedForm.BeginDate;
						var periodType = formsDictionary[formCode].LastSavedForm.PeriodType;
					
						// Every row already in the table with this code gets the link, saved form,
						// year, period and a display name of the form "[trimmed code] - form
						// name". That includes rows from EBUDGET_REPORTS_LIST and client rows.
						var tableFormRow = table.Select(string.Format(@"FORM_CODE = '{0}'", EscapeFilterValue(formCode)));

						foreach (var dataRow in tableFormRow)
						{
							dataRow["LINK_FORM"] = formLink;
							dataRow["LINK_SAVED_FORM"] = savedFormLink;
							dataRow["YEAR"] = beginDate.Year;
							// The reduced type drives the number. A saved form of type "3" that
							// begins in May becomes type "2" with number (5 + 2) / 3 = 2.
							dataRow["PERIOD_NUMBER"] = GetPeriodNumber(beginDate, GetMinPeriodType(periodType));
							dataRow["FORM_NAME"] = string.Format("[{0}] - {1}", formCode.Trim(), formsDictionary[formCode].Name);
						}

						// Adds one row per report_tables entry of the kept form. Its LINK_TABLE is
						// what GetFormTableData later passes to DOC_EDIT.
						DataRow[] reportTables = report_tables.Select(@"LINK_FORM = " + formLink);

						foreach (var dataRow in reportTables)
						{
							var reportRow = table.NewRow();
							reportRow[@"LINK"] = linkCounter++;
							reportRow[@"NAME"] = dataRow[@"NAME"];
							reportRow[@"FORM_CODE"] = formCode;
							// The reduced type is stored so that PERIOD_TYPE agrees with the
							// PERIOD_NUMBER computed from it.
							reportRow[@"PERIOD_TYPE"] = GetMinPeriodType(periodType);
							reportRow[@"LINK_FORM"] = formLink;
							reportRow[@"LINK_SAVED_FORM"] = savedFormLink;
							reportRow[@"LINK_TABLE"] = dataRow["LINK_TABLE"];
							reportRow["YEAR"] = beginDate.Year;
							reportRow["PERIOD_NUMBER"] = GetPeriodNumber(beginDate, GetMinPeriodType(periodType));
							reportRow["FORM_NAME"] = string.Format("[{0}] - {1}", formCode.Trim(), formsDictionary[formCode].Name);
							table.Rows.Add(reportRow);
						}
					}
				}
			}

			// Marks every added and changed row as unchanged before the table is cached and
			// returned.
			table.AcceptChanges();

			// Later calls with the same non-empty key are answered from this cache entry without
			// querying again.
			WSCache.Set(table, string.Format("EBUDGET_REPORTS_{0}", kbpBudg));

			return table;
		}

		public static string GetAllReportsJson(string kbp)
		{
			var allReportsTable = GetAllReportsTable(kbp);
			var jsonReportsDataTable = allReportsTable.Clone();
			var jsonConsolidatedReportsDataTable = allReportsTable.Clone();

			foreach (DataRow dataRow in allReportsTable.Rows)
			{
				int i = (int)dataRow["LINK"];
				if (i >= 1000 && i < 2000)
				{
					jsonConsolidatedReportsDataTable.ImportRow(dataRow);
				}
				else
				{
					jsonReportsDataTable.ImportRow(dataRow);
				}
			}
				
			var result = new StringBuilder(@"[");
			var formCodeList = new List<string>();
			var formCodeReportTypes = new List<string>();

			// Distinct compares raw codes, then formCodeList compares trimmed ones. So "X" and "X
			// " form a single group, and the first spelling met chooses the rows.
			foreach (var formCode in allReportsTable.AsEnumerable().Select(row=>row.Field<string>("FORM_CODE")).Distinct())
			{
				if (!formCodeList.Contains(formCode.Trim()))
				{
					formCodeList.Add(formCode.Trim());
					// The whole group takes its name, year and period from its first matching row.
					var rows = allReportsTable.Select(string.Format(@"FORM_CODE = '{0}'", EscapeFilterValue(formCode)));
					var reportGroup = rows[0]["FORM_NAME"].ToString().Trim();
					var year = rows[0]["YEAR"].ToString();
					var periodType = rows[0]["PERIOD_TYPE"].ToString();
					var periodNumber = rows[0]["PERIOD_NUMBER"].ToString();

					// An empty FORM_NAME means no saved form matched this code, and such groups
					// are skipped. The one exception is code "SERVER" when kbp parses to 0: it is
					// kept with type "1", number "1" and the current year. A non-zero or
					// non-numeric kbp skips it.
					if (string.IsNullOrEmpty(reportGroup))
					{
						int id;
						if (string.Equals(formCode, "SERVER") && int.TryParse(kbp, out id))
						{
							if (id != 0)
								continue;

							reportGroup = "SERVER";
							periodType = "1";
							periodNumber = "1";
							year = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
						}
						else
						{
							continue;
						}
					}

					var reportsList = string.Empty;

					// formCodeReportTypes is shared across all groups, so a given "code - name"
					// pair is listed only once, under the first LINK met. GetData splits that same
					// type string on " - " when ReportCode is not numeric.
					foreach (var row in rows)
					{
						string reportLink = row["LINK"].ToString();
						var reportName = row["NAME"].ToString().Trim();
						var reportType = formCode + @" - " + reportName;

						if (!formCodeReportTypes.Contains(reportType))
						{
							formCodeReportTypes.Add(reportType);
							// The LINK becomes a quoted property name, as in "2001":{
							// "name":"...", "type":"CODE - ..." }, followed by a comma that is
							// trimmed below.
							reportsList += string.Format(@"{0}:{{ ""name"":{1}, ""type"":{2} }},", SurrondWithQuote(reportLink), SurrondWithQuote(reportName), SurrondWithQuote(reportType));
						}
					}

					// Year, period type and period number are written without quotes, so they
					// appear as numbers when the strings hold digits.
					result.AppendFormat(
						@"{{""reportGroup"":{0}, ""period"":{{""year"":{1}, ""periodType"":{2}, ""periodNumber"":{3}}}," +
						@"reports:{{{4}}} }},", SurrondWithQuote(reportGroup), year, periodType, periodNumber,
						reportsList.TrimEnd(','));
				}
			}

			// Removes the trailing comma of the last group. An empty catalogue gives "[]".
			return result.ToString().TrimEnd(',') + "]";
		}

		/// <summary>
		/// JavaScriptStringEncode escapes quotes, backslashes and control characters, so the value
		/// cannot end the surrounding JSON string early.
		/// </summary>
		private static string SurrondWithQuote(string data)
		{
			return "\"" + HttpUtility.JavaScriptStringEncode(data) + "\"";
		}

		/// <summary>
		/// Doubles single quotes for string literals in DataTable.Select filter expressions.
		/// </summary>
		private static string EscapeFilterValue(string value)
		{
			return value.Replace("'", "''");
		}

		/// <summary>
		/// Escapes a value for a LIKE pattern in DataTable.Select. Wildcards and brackets are
		/// wrapped in brackets so they match literally, for example "50%" becomes "50[%]", and
		/// quotes are doubled.
		/// </summary>
		private static string EscapeLikeValue(string value)
		{
			var builder = new StringBuilder(value.Length);
			foreach (var c in value)
			{
				switch (c)
				{
					case '[':
					case ']':
					case '*':
					case '%':
						builder.Append('[').Append(c).Append(']');
						break;
					case '\'':
						builder.Append("''");
						break;
					default:
						builder.Append(c);
						break;
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Returns a flat JSON object with the column names and values of the first departments row
		/// whose budg equals kbp. Every value is written as a string, and no matching row gives
		/// "{}".
		/// </summary>
		public static string GetOrgDescription(string kbp)
		{
			string jsonOrg = @"{";

			DataSet table;
			using (var sqlConnection = SQLCommon.NewSqlConnection())
			{
				var command = new SqlCommand(@"select * from departments where budg = @budg", sqlConnection);
				command.Parameters.AddWithValue(@"@budg", (object)kbp ?? DBNull.Value);
				table = SQLCommon.ExecuteDataSet(sqlConnection, command);
			}

			if (table.Tables[0].Rows.Count > 0)
			{
				foreach (DataColumn column in table.Tables[0].Columns)
				{
					jsonOrg += string.Format(@"""{0}"":""{1}"",", HttpUtility.JavaScriptStringEncode(column.ColumnName), HttpUtility.JavaScriptStringEncode(table.Tables[0].Rows[0][column].ToString()));
				}
			}

			return jsonOrg.TrimEnd(',') + "}";
		}

		/// <summary>
		/// Resolves the report's LINK, then picks a builder by range: 1 and 2 go to the summaries,
		/// other values below 1000 get a placeholder, 1000–1999 go to the stored procedure, and the
		/// rest go to the form-table reader.
		/// </summary>
		public static DataSet GetData(FormParameters parameters)
		{
			using (var sqlConnection = SQLCommon.NewSqlConnection())
			{
				int reportCode;
				if (int.TryParse(parameters.ReportCode, out reportCode) == false)
				{
					// ReportType must look like "form code - report name", as produced by
					// GetAllReportsJson. Without " - ", IndexOf returns -1 and Substring throws
					// ArgumentOutOfRangeException.
					var boundIndex = parameters.ReportType.IndexOf(@" - ", StringComparison.Ordinal);
					string formCode = parameters.ReportType.Substring(0, boundIndex);
					string reportName = parameters.ReportType.Substring(boundIndex + 3);

					DataTable reportTable = GetAllReportsTable(parameters.KbpBudg);
					// The form code must match exactly, while the name may appear anywhere in NAME
					// or FORM_NAME. The first matching row wins and its LINK is written back into
					// ReportCode, and no match throws.
					DataRow[] rows = reportTable.Select(
							string.Format(@"FORM_CODE = '{0}' AND (NAME LIKE '%{1}%' OR FORM_NAME LIKE '%{1}%')",
											EscapeFilterValue(formCode), EscapeLikeValue(reportName)));

					if (rows.Length == 0)
					{
						throw new Exception();
					}

					parameters.ReportCode = rows[0]["LINK"].ToString();

					reportCode = (int)rows[0]["LINK"];
				}

				if (reportCode < 1000)
				{
					switch (reportCode)
					{
						case 1:
							return Get0503317MSummaryData(sqlConnection, parameters);
						case 2:
							return Get0503317MSummaryData2(sqlConnection, parameters);
						default:
							return GetErrorMessageTable(parameters);
					}
				}
				else if (reportCode >= 1000 && reportCode < 2000)
				{
					return GetSqlTable(sqlConnection, parameters);
				}
				else
				{
					return GetFormTableData(sqlConnection, parameters);
				}
			}
		}

		/// <summary>
		/// All six description columns hold strings. Every builder returns this table shape as the
		/// second table of its DataSet, and GetSqlTable adds one when the procedure supplies none.
		/// </summary>
		public static DataTable CreateColumnsTable()
		{
			return new DataTable
						{
							Columns =
								   {
										new DataColumn(@"COL_NAME", typeof(string)),
										new DataColumn(@"COL_CAPTION", typeof(string)),
										new DataColumn(@"COL_TYPE", typeof(string)),
										new DataColumn(@"COL_IS_KEY", typeof(string)),
										new DataColumn(@"COL_HIDDEN", typeof(string)),
										new DataColumn(@"COL_WIDTH", typeof(string))
									}
						};
		}

		/// <summary>
		/// Returned for LINKs below 1000 that have no built-in builder. It holds one captioned
		/// column and a single message row that names the form code and report name.
		/// </summary>
		private static DataSet GetErrorMessageTable(FormParameters parameters)
		{
			var table = new DataTable();
			table.Columns.Add(new DataColumn(@"COL1", typeof(string)));
			table.Columns[0].Caption = @"Результат";
			table.Rows.Add(string.Format(@"Отчет [{1}] по форме [{0}] в разработке", parameters.FormCode, parameters.ReportName));
			return new DataSet
			{
				Tables =
							{
								table
							}
			};
		}

		/// <summary>
		/// Sets the type, period number and begin-date year of the saved form on both the begin and
		/// end periods. It changes nothing unless exactly one saved-form row matches. The period
		/// number comes from the database, not from GetPeriodNumber.
		/// </summary>
		private static void SetActualPeriod(SqlConnection cn, FormParameters parameters, string linkSavedForm)
		{
			var sqlPeriodType = string.Format(@"select * from report_saved_forms where link_saved_form = {0}", linkSavedForm);

			var tableSavedForms = SQLCommon.ExecuteDataTable(cn, sqlPeriodType);

			if (tableSavedForms.Rows.Count != 1)
			{
				return;
			}

			var row = tableSavedForms.Rows[0];

			parameters.BeginPeriod.PeriodType = parameters.EndPeriod.PeriodType = row["period_type"].ToString();
			parameters.BeginPeriod.PeriodNumber = parameters.EndPeriod.PeriodNumber =
														   row[@"period_number"].ToString();
			parameters.BeginPeriod.Year = parameters.EndPeriod.Year =
									((DateTime)row["begin_date"]).Year.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// By this point ReportCode is numeric, set by GetData. If no catalogue row has that LINK,
		/// rows[0] throws IndexOutOfRangeException.
		/// </summary>
		private static DataSet GetFormTableData(SqlConnection cn, FormParameters parameters)
		{
			var reportsTable = GetAllReportsTable(parameters.KbpBudg);
			var rows = reportsTable.Select(@"LINK = " + parameters.ReportCode);
			string linkSavedForm = rows[0]["LINK_SAVED_FORM"].ToString();
			string linkTable = rows[0]["LINK_TABLE"].ToString();
			parameters.ReportName = rows[0]["FORM_NAME"].ToString().Trim();

			var sql = @"select link from s_objects where code='REPORT_FORMS_TABLES'";
			// The link of the REPORT_FORMS_TABLES object is passed to DOC_EDIT as @iCode.
			var s_obgects = SQLCommon.ExecuteScalar(cn, sql);

			sql = string.Format(@"DOC_EDIT @iCode={0},@biLink={1},@iNodeTag={2},@bNavLink=0,@bIsHeader=0,@cParam=''",
								s_obgects, linkSavedForm, linkTable);

			var docEditDataSet = SQLCommon.ExecuteDataSet(cn, sql);

			// The data table is chosen by the number of result sets: with 5 it is at index 2,
			// otherwise at index 3.
			DataTable reportTable = docEditDataSet.Tables.Count == 5 ? docEditDataSet.Tables[2] : docEditDataSet.Tables[3];

			SetActualPeriod(cn, parameters, linkSavedForm);

			//Колонки формы
			sql = string.Format(@"select * from report_coloumns where link_table = {0}", linkTable);
			var combDataTable = SQLCommon.ExecuteDataTable(cn, sql);

			sql = string.Format(@"select link_code_col from report_tables where link_table = {0}", linkTable);
			string linkKeyColumn = SQLCommon.ExecuteScalar(cn, sql);

			var getColumnsTable = CreateColumnsTable();

			// Each named form column whose "COL" + orders column exists in the result gets a
			// description row. For example, orders 4 maps to "COL4". The key flag is set when
			// link_col equals the table's link_code_col.
			foreach (DataRow row in combDataTable.Rows)
			{
				var borderColumnName = row[@"name"].ToString();
				var borderColumnOrders = row[@"orders"].ToString();

				if (string.IsNullOrEmpty(borderColumnName) == false &&
					reportTable.Columns.Contains(@"COL" + borderColumnOrders))
				{
					var realColumn = reportTable.Columns[@"COL" + borderColumnOrders];
					var dataRow = getColumnsTable.NewRow();

					dataRow[@"COL_NAME"] = realColumn.ColumnName;
					dataRow[@"COL_CAPTION"] = borderColumnName;
					dataRow[@"COL_TYPE"] = row[@"col_type"];
					dataRow[@"COL_IS_KEY"] = string.Equals(row[@"link_col"].ToString(), linkKeyColumn);

					getColumnsTable.AcceptChanges();

					getColumnsTable.Rows.Add(dataRow);
				}
			}

			// Copy is needed because reportTable still belongs to docEditDataSet, and a DataTable
			// cannot be added to a second DataSet.
			return new DataSet
			{
				Tables = { reportTable.Copy(), getColumnsTable }
			};

		}

		/// <summary>
		/// Looks up the catalogue by parameters.Kbp, first in the cache and then by a rebuild.
		/// SQL_METHOD names the stored procedure, which receives the KbpBudg value and the
		/// requested period.
		/// </summary>
		private static DataSet GetSqlTable(SqlConnection cn, FormParameters parameters)
		{
			var reportsTable =
				(DataTable)WSCache.Get(string.Format(@"EBUDGET_REPORTS_{0}", parameters.Kbp)) ??
				GetAllReportsTable(parameters.Kbp);
			var rows = reportsTable.Select(@"LINK = " + parameters.ReportCode);
			var sqlMethod = rows[0]["SQL_METHOD"].ToString();
			parameters.ReportName = rows[0]["NAME"].ToString();
			var command = new SqlCommand(sqlMethod, cn)
			{
				CommandType = CommandType.StoredProcedure,
				CommandTimeout = UserID.CmdTimeout
			};

			command.Parameters.Add(new SqlParameter
			{
				Direction = ParameterDirection.Input,
				ParameterName = "@vcKBP",
				SqlDbType = SqlDbType.VarChar,
				Size = 10,
				Value = parameters.KbpBudg
			});

			// The period parameters are InputOutput so the procedure can change them. Their final
			// values are copied back into parameters after it runs.
			command.Parameters.Add(new SqlParameter
			{
				Direction = ParameterDirection.InputOutput,
				ParameterName = "@tPERIOD_TYPE",
				SqlDbType = SqlDbType.TinyInt,
				Value = parameters.BeginPeriod.PeriodType
			});

			command.Parameters.Add(new SqlParameter
			{
				Direction = ParameterDirection.InputOutput,
				ParameterName = "@iBEGIN_YEAR",
				SqlDbType = SqlDbType.Int,
				Value = parameters.BeginPeriod.Year
			});

			command.Parameters.Add(new SqlParameter
			{
				Direction = ParameterDirection.InputOutput,
				ParameterName = "@iBEGIN_PERIOD_NUMBER",
				SqlDbType = SqlDbType.Int,
				Value = parameters.BeginPeriod.PeriodNumber
			});

			command.Parameters.Add(new SqlParameter
			{
				Direction = ParameterDirection.InputOutput,
				ParameterName = "@iEND_YEAR",
				SqlDbType = SqlDbType.Int,
				Value = parameters.EndPeriod.Year
			});

			command.Parameters.Add(new SqlParameter
			{
				Direction = ParameterDirection.InputOutput,
				ParameterName = "@iEND_PERIOD_NUMBER",
				SqlDbType = SqlDbType.Int,
				Value = parameters.EndPeriod.PeriodNumber
			});

			var dataSet = SQLCommon.ExecuteDataSet(cn, command);

			parameters.BeginPeriod.PeriodType = command.Parameters[@"@tPERIOD_TYPE"].Value.ToString();
			parameters.BeginPeriod.PeriodNumber = command.Parameters[@"@iBEGIN_PERIOD_NUMBER"].Value.ToString();
			parameters.BeginPeriod.Year = command.Parameters[@"@iBEGIN_YEAR"].Value.ToString();
			// Both periods take their type from the single @tPERIOD_TYPE parameter.
			parameters.EndPeriod.PeriodType = command.Parameters[@"@tPERIOD_TYPE"].Value.ToString();
			parameters.EndPeriod.PeriodNumber = command.Parameters[@"@iEND_PERIOD_NUMBER"].Value.ToString();
			parameters.EndPeriod.Year = command.Parameters[@"@iEND_YEAR"].Value.ToString();

			// Callers expect a column description table as the second table, so an empty one is
			// added when the procedure returns fewer than two result sets.
			if (dataSet.Tables.Count < 2)
			{
				dataSet.Tables.Add(CreateColumnsTable());
			}

			return dataSet;
		}

		/// <summary>
		/// Serves LINK 1. It reads four cells of the saved form: columns with orders 5 and 15 of
		/// table part 1 on the income row code, and orders 9 and 19 of table part 2 on the expenses
		/// row code. The result is a two-row table with plan and fact columns.
		/// </summary>
		private static DataSet Get0503317MSummaryData(SqlConnection cn, FormParameters parameters)
		{
			var dataTable = new DataTable();
			var reportsTable = GetAllReportsTable(parameters.KbpBudg);
			// If no catalogue row has this LINK, [0] throws IndexOutOfRangeException.
			var reportInformation = reportsTable.Select(string.Format(@"LINK = '{0}'", parameters.ReportCode))[0];
			parameters.FormCode = reportInformation[@"FORM_CODE"].ToString();
			parameters.ReportName = reportInformation[@"NAME"].ToString();
			var linkForm = reportInformation[@"LINK_FORM"].ToString();
			var linkSavedForm = reportInformation[@"LINK_SAVED_FORM"].ToString();

			SetActualPeriod(cn, parameters, linkSavedForm);

			string sql = string.Format(@"select link_table from report_tables where link_form = {0} and orders = 1", linkForm);
			string firstTablePart = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select link_table from report_tables where link_form = {0} and orders = 2", linkForm);
			string secondTablePart = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 5", firstTablePart);
			// "select *" through ExecuteScalar returns the first column of the matching
			// report_coloumns row, which is then used as link_col.
			string xmlPmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 15", firstTablePart);
			string pmPmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 9", secondTablePart);
			string xmlBmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 19", secondTablePart);
			string pmBmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00085000000000000000'", linkSavedForm, xmlPmSumColId);
			string incomeXmlPmSum = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00085000000000000000'", linkSavedForm, pmPmSumColId);
			string incomePmPmSum = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00096000000000000000'", linkSavedForm, xmlBmSumColId);
			string expensesXmlBmSum = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00096000000000000000'", linkSavedForm, pmBmSumColId);
			string expensesPmBmSum = SQLCommon.ExecuteScalar(cn, sql);

			dataTable.Columns.Add(new DataColumn(@"COL1", typeof(string)));
			dataTable.Columns.Add(new DataColumn(@"COL2", typeof(string)));
			dataTable.Columns.Add(new DataColumn(@"COL3", typeof(string)));
			dataTable.Rows.Add("Доходы", incomeXmlPmSum, incomePmPmSum);
			dataTable.Rows.Add("Расходы", expensesXmlBmSum, expensesPmBmSum);

			var captionsTable = CreateColumnsTable();
			// Description rows: COL1 has an empty caption, with type and key set to "1". COL2 and
			// COL3 are captioned plan and fact, with type "0". No column is hidden.
			captionsTable.Rows.Add(@"COL1", @"", @"1", @"1", @"0", @"");
			captionsTable.Rows.Add(@"COL2", @"План", @"0", @"0", @"0", @"");
			captionsTable.Rows.Add(@"COL3", @"Факт", @"0", @"0", @"0", @"");
			captionsTable.AcceptChanges();

			return new DataSet
			{
				Tables = { dataTable, captionsTable }
			};
		}

		/// <summary>
		/// Serves LINK 2 and matches Get0503317MSummaryData step for step, except that it reads
		/// columns with orders 7 and 17 of table part 1 and orders 11 and 21 of table part 2.
		/// </summary>
		private static DataSet Get0503317MSummaryData2(SqlConnection cn, FormParameters parameters)
		{
			var dataTable = new DataTable();
			var reportsTable = GetAllReportsTable(parameters.KbpBudg);
			var reportInformation = reportsTable.Select(string.Format(@"LINK = '{0}'", parameters.ReportCode))[0];
			parameters.FormCode = reportInformation[@"FORM_CODE"].ToString();
			parameters.ReportName = reportInformation[@"NAME"].ToString();
			var linkForm = reportInformation[@"LINK_FORM"].ToString();
			var linkSavedForm = reportInformation[@"LINK_SAVED_FORM"].ToString();

			SetActualPeriod(cn, parameters, linkSavedForm);

			string sql = string.Format(@"select link_table from report_tables where link_form = {0} and orders = 1", linkForm);
			string firstTablePart = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select link_table from report_tables where link_form = {0} and orders = 2", linkForm);
			string secondTablePart = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 7", firstTablePart);
			string xmlPmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 17", firstTablePart);
			string pmPmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 11", secondTablePart);
			string xmlBmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select * from report_coloumns where link_table = {0} and orders = 21", secondTablePart);
			string pmBmSumColId = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00085000000000000000'", linkSavedForm, xmlPmSumColId);
			string incomeXmlPmSum = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00085000000000000000'", linkSavedForm, pmPmSumColId);
			string incomePmPmSum = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00096000000000000000'", linkSavedForm, xmlBmSumColId);
			string expensesXmlBmSum = SQLCommon.ExecuteScalar(cn, sql);
			sql = string.Format(@"select float_val from report_dinamics where link_SF = {0} and link_col = {1} and code_row = '00096000000000000000'", linkSavedForm, pmBmSumColId);
			string expensesPmBmSum = SQLCommon.ExecuteScalar(cn, sql);

			dataTable.Columns.Add(new DataColumn(@"COL1", typeof(string)));
			dataTable.Columns.Add(new DataColumn(@"COL2", typeof(string)));
			dataTable.Columns.Add(new DataColumn(@"COL3", typeof(string)));
			dataTable.Rows.Add("Доходы", incomeXmlPmSum, incomePmPmSum);
			dataTable.Rows.Add("Расходы", expensesXmlBmSum, expensesPmBmSum);

			var captionsTable = CreateColumnsTable();
			captionsTable.Rows.Add(@"COL1", @"", @"1", @"1", @"0", @"");
			captionsTable.Rows.Add(@"COL2", @"План", @"0", @"0", @"0", @"");
			captionsTable.Rows.Add(@"COL3", @"Факт", @"0", @"0", @"0", @"");
			captionsTable.AcceptChanges();

			return new DataSet
			{
				Tables = { dataTable, captionsTable }
			};
		}

		/// <summary>
		/// Holds the fields of one report_saved_forms row that the catalogue needs. BeginDate
		/// decides which saved form counts as the latest.
		/// </summary>
		private class SavedFormDescription
		{
			public int SavedFormLink { get; set; } 
			public DateTime BeginDate { get; set; }
			public string PeriodType { get; set; }
		}

		/// <summary>
		/// Stores one i_report_forms row with its latest saved form. formsDictionary keeps one of
		/// these per form code.
		/// </summary>
		private class ReportForm
		{
			public string Name { get; set; }
			public int FormLink { get; set; }
			public SavedFormDescription LastSavedForm { get; set; }
		}
	}
}
