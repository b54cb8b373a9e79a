/*
 * Builds the data behind one dictionary pick-list for the ActX client and caches it as a zipped,
 * semicolon-separated CSV in the user's temp folder. The constructor asks the get_CallDictInfo
 * procedure which columns to show, which headers to use, and which columns and elements to fill on
 * return. It turns two of those lists into quoted JavaScript lists, and only when no zip exists
 * yet does it load the rows and write the file. Rows come from a fixed report-forms query for two
 * special codes and from web_CallDict otherwise, and NormalizeDataSet trims each result to the
 * shown plus returned columns. RefreshData rebuilds the file unconditionally.
 */
namespace WebDKS
{
    using ICSharpCode.SharpZipLib.Zip;
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Text;
    using System.Web;

    [Serializable]
    public class ActXDictionary
    {
        private UserID uid = WSCache.Get("uid") as UserID;
        public string m_colHeadersToShow;
        public string m_colToReturn;
        public string m_colToShow;
        /// <summary>
        /// Rows of the last loaded dictionary after column trimming; DefineData sets it and
        /// SaveCSVFile writes it out.
        /// </summary>
        public DataTable dictAllRecords;
        public string m_dap;
        public string m_elementsInto;
        public string m_fileName;
        /// <summary>
        /// Saved filter text read from the user's DICTIONARY/FILTER file at construction;
        /// UserFilter returns it when no WhatPress value is cached.
        /// </summary>
        private string m_filter;
        public string m_jsColsToReturn;
        public string m_jsElementsInto;
        public string m_objcode;
        public string m_objdict;
        public string m_pageTitle;
        public string m_windTitle;

        public ActXDictionary(string objcode, string dap, string objdict)
        {
            this.m_objdict = objdict;
            this.m_dap = dap;
            this.m_objcode = objcode;
            // objcode must contain at least one '.', because the part after the first dot names
            // the files: user U with objcode 'A.B.C' gives 'U_B'.
            this.m_fileName = string.Format("{0}_{1}", UserID.GetUID().Name, objcode.Split(new char[] { '.' })[1]);
            this.m_filter = DocumentFiles.GetTextFromFile(string.Format("{0}/DICTIONARY/FILTER/{1}", UserID.TempFolder, this.m_fileName));
            // The column lists must be loaded first, because both Prepare calls split them and the
            // CSV headers are built from them.
            this.GetCallDictInfo();
            this.PrepareColsToReturn();
            this.PrepareElementsInto();
            // A non-empty zip means data was already prepared under this name, so the query and
            // the file write are skipped; RefreshData forces them.
            string textFromFile = DocumentFiles.GetTextFromFile(UserID.TempFolder + "/" + this.m_fileName + ".zip");
            if (Utils.IsStringEmpty(textFromFile))
            {
                this.DefineData();
                SaveCSVFile(this.dictAllRecords, this.m_objdict, this.m_fileName, this.GetHeaders());
            }
        }

        private void DefineData()
        {
            // The two report codes use fixed column lists and their own query instead of
            // web_CallDict. The fields are set before NormalizeDataSet because it reads
            // m_colToShow and m_colToReturn to decide which columns survive.
            if (this.m_objcode == "REPORT_FORMS_LIST")
            {
                this.m_windTitle = "Выберите тип отчета";
                this.m_colToShow = "code,name";
                this.m_colHeadersToShow = "Код,Наименование формы";
                this.m_colToReturn = "link_form";
                this.m_elementsInto = "REPORT_FORMS_LIST";
                this.m_pageTitle = this.m_windTitle;
                string selectCommandText = "select code , name, link_form from i_report_forms RF1 WHERE rules&2 = 2 AND start_date = (select max (start_date) from report_forms RF2 where RF2.code = RF1.code) order by code";
                DataSet set = SQLCommon.ExecuteDataSet(selectCommandText);
                this.NormalizeDataSet(ref set);
                DataTable table = set.Tables[0];
                this.GetNeedColsToShowList();
                this.GetHeaders();
                this.dictAllRecords = table;
            }
            else if (this.m_objcode == "REPORT_SVOD")
            {
                this.m_windTitle = "Выберите тип отчета";
                this.m_colToShow = "code,name";
                this.m_colHeadersToShow = "Код,Наименование формы";
                this.m_colToReturn = "link_form";
                this.m_elementsInto = "REPORT_SVOD";
                this.m_pageTitle = this.m_windTitle;
                string str3 = "select code , name, link_form from i_report_forms RF1 WHERE rules&2 = 2 AND start_date = (select max (start_date) from report_forms RF2 where RF2.code = RF1.code) order by code";
                DataSet set2 = SQLCommon.ExecuteDataSet(str3);
                this.NormalizeDataSet(ref set2);
                DataTable table2 = set2.Tables[0];
                this.dictAllRecords = table2;
            }
            else
            {
                // Only the first page, two rows long, is requested in 'get' mode; the control id
                // is objcode and dap joined with ';'.
                string str4 = "@ControlID='{0}',@SessionID='{1}',@PageNo=1,@RowsPerPage=2,@PageMode='get'";
                string sessionID = HttpContext.Current.Session.SessionID;
                // Single quotes are doubled in both values because they are placed inside quoted
                // T-SQL literals.
                str4 = string.Format(str4, (this.m_objcode + ";" + this.m_dap).Replace("'", "''"), sessionID.Replace("'", "''"));
                string str6 = "exec web_CallDict " + str4;
                DataSet set3 = SQLCommon.ExecuteDataSet(str6);
                this.NormalizeDataSet(ref set3);
                DataTable table3 = set3.Tables[0];
                this.dictAllRecords = table3;
            }
        }

        /// <summary>
        /// Returns an empty string when idx is past the end, so a header list shorter than the
        /// column list yields blank headers instead of an error.
        /// </summary>
        private string getArrayElem(string[] a, int idx)
        {
            if (idx >= a.Length)
            {
                return string.Empty;
            }
            return a[idx];
        }

        private void GetCallDictInfo()
        {
            // Runs get_CallDictInfo in 'getClientInfo' mode and copies its five output parameters
            // into the fields; the title is limited to 254 characters and each list to 8000.
            SqlCommand command = new SqlCommand();
            SqlParameterCollection parameters = command.Parameters;
            parameters.Add("@cObjCode", this.m_objcode + ";" + this.m_dap);
            parameters.Add("@cMode", "getClientInfo");
            parameters.Add("@Title", SqlDbType.VarChar, 0xfe);
            parameters["@Title"].Direction = ParameterDirection.Output;
            parameters.Add("@ColToShow", SqlDbType.VarChar, 0x1f40);
            parameters["@ColToShow"].Direction = ParameterDirection.Output;
            parameters.Add("@ColHeadersToShow", SqlDbType.VarChar, 0x1f40);
            parameters["@ColHeadersToShow"].Direction = ParameterDirection.Output;
            parameters.Add("@ColToReturn", SqlDbType.VarChar, 0x1f40);
            parameters["@ColToReturn"].Direction = ParameterDirection.Output;
            parameters.Add("@ElementsInto", SqlDbType.VarChar, 0x1f40);
            parameters["@ElementsInto"].Direction = ParameterDirection.Output;
            command.CommandText = "get_CallDictInfo";
            command.CommandType = CommandType.StoredProcedure;
            // The connection is disposed as soon as the procedure returns; the output parameters
            // read afterwards stay on the command.
            using (command.Connection = SQLCommon.NewSqlConnection()) command.ExecuteNonQuery();
            // A SQL NULL output arrives as DBNull, not null, so this check passes and
            // DBNull.ToString() gives an empty string. Column and element lists are lowercased to
            // match NormalizeDataSet's lowercase comparison, while the title and headers keep
            // their case.
            if (parameters["@Title"].Value != null)
            {
                this.m_windTitle = parameters["@Title"].Value.ToString();
            }
            if (parameters["@ColToShow"].Value != null)
            {
                this.m_colToShow = parameters["@ColToShow"].Value.ToString().ToLower();
            }
            else
            {
                this.m_colToShow = "";
            }
            if (parameters["@ColHeadersToShow"].Value != null)
            {
                this.m_colHeadersToShow = parameters["@ColHeadersToShow"].Value.ToString();
            }
            else
            {
                this.m_colHeadersToShow = "";
            }
            if (parameters["@ColToReturn"].Value != null)
            {
                this.m_colToReturn = parameters["@ColToReturn"].Value.ToString().ToLower();
            }
            else
            {
                this.m_colToReturn = "";
            }
            if (parameters["@ElementsInto"].Value != null)
            {
                this.m_elementsInto = parameters["@ElementsInto"].Value.ToString().ToLower();
            }
            else
            {
                this.m_elementsInto = "";
            }
        }

        /// <summary>
        /// Pairs each shown column with the header at the same position: 'code,name' with 'Код'
        /// gives code → 'Код' and name → ''. A column listed twice makes Hashtable.Add throw.
        /// </summary>
        private Hashtable GetHeaders()
        {
            string[] a = splitString(this.m_colToShow);
            string[] strArray2 = splitString(this.m_colHeadersToShow);
            Hashtable hashtable = new Hashtable();
            for (int i = a.GetLowerBound(0); i <= a.GetUpperBound(0); i++)
            {
                hashtable.Add(a[i], this.getArrayElem(strArray2, i));
            }
            return hashtable;
        }

        /// <summary>
        /// The columns to keep are the shown ones plus the returned ones, deduplicated by
        /// ToArrayList; the returned list is appended only when it is non-empty.
        /// </summary>
        private ArrayList GetNeedColsList()
        {
            string s = this.m_colToShow;
            if (this.m_colToReturn.Length > 0)
            {
                s = s + "," + this.m_colToReturn;
            }
            ArrayList list = this.ToArrayList(s);
            return list;
        }

        private ArrayList GetNeedColsToShowList()
        {
            ArrayList list = this.ToArrayList(this.m_colToShow);
            return list;
        }

        /// <summary>
        /// Removes from the first table every column whose lowercased name is not in the keep list.
        /// Names are collected first and removed in a second loop, because removing while
        /// enumerating the collection would break the foreach. Columns that CanRemove rejects, such
        /// as ones used by a constraint or expression, stay.
        /// </summary>
        private void NormalizeDataSet(ref DataSet ds)
        {
            ArrayList list = this.GetNeedColsList();
            ArrayList list2 = new ArrayList();
            DataColumnCollection columns = ds.Tables[0].Columns;
            foreach (DataColumn column in columns)
            {
                string str = column.ColumnName.ToLower();
                if (!list.Contains(str))
                {
                    list2.Add(column.ColumnName);
                }
            }
            foreach (string str2 in list2)
            {
                if (columns.CanRemove(columns[str2]))
                {
                    columns.Remove(str2);
                }
            }
        }

        /// <summary>
        /// Turns 'a,b' into '"a","b"' for a JavaScript array. An empty list still splits into one
        /// empty element, so the result is '""' rather than empty.
        /// </summary>
        private void PrepareColsToReturn()
        {
            string str = "";
            string[] strArray = splitString(this.m_colToReturn);
            for (int i = 0; i < strArray.Length; i++)
            {
                str = str + ((str == "") ? "" : ",") + string.Format("\"{0}\"", strArray[i]);
            }
            this.m_jsColsToReturn = str;
        }

        /// <summary>
        /// Applies the same quoting as PrepareColsToReturn to the element list.
        /// </summary>
        private void PrepareElementsInto()
        {
            string str = "";
            string[] strArray = splitString(this.m_elementsInto);
            for (int i = 0; i < strArray.Length; i++)
            {
                str = str + ((str == "") ? "" : ",") + string.Format("\"{0}\"", strArray[i]);
            }
            this.m_jsElementsInto = str;
        }

        /// <summary>
        /// Reloads the rows and rewrites the CSV and zip whether or not a zip already exists.
        /// </summary>
        public void RefreshData()
        {
            this.DefineData();
            SaveCSVFile(this.dictAllRecords, this.m_objdict, this.m_fileName, this.GetHeaders());
        }

        /// <summary>
        /// Writes the table as a windows-1251 CSV named after m_fileName in the temp folder,
        /// creating the folder if needed, and then zips it alongside.
        /// </summary>
        public static void SaveCSVFile(DataTable dictAllRecords, string m_objdict, string m_fileName, Hashtable columnsDict)
        {
            DirectoryInfo info = new DirectoryInfo(UserID.TempFolder);
            try
            {
                if (!info.Exists)
                {
                    info.Create();
                }
            }
            catch (Exception)
            {
                throw new Exception("Невозможно создать временную папку.");
            }
            string path = m_fileName + ".csv";
            string str2 = info.FullName + "/" + path;
            try
            {
                // FileMode.Create overwrites an existing CSV of the same name.
                Stream stream = new FileStream(str2, FileMode.Create);
                StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding("windows-1251"));
                string str3 = "";
                // In the header row, each column shows its display header when GetHeaders has one
                // under its exact name, and its raw column name otherwise; headers are not quoted.
                foreach (DataColumn column in dictAllRecords.Columns)
                {
                    if (columnsDict.ContainsKey(column.ColumnName))
                    {
                        str3 = str3 + columnsDict[column.ColumnName].ToString() + ";";
                    }
                    else
                    {
                        str3 = str3 + column.ColumnName + ";";
                    }
                }
                // Drops the trailing ';', so a table with columns a and b gives 'A;B' and not
                // 'A;B;'.
                if (str3.Length > 0)
                {
                    str3 = str3.Substring(0, str3.Length - 1);
                }
                writer.WriteLine(str3);
                foreach (DataRow row in dictAllRecords.Rows)
                {
                    string str4 = "";
                    foreach (DataColumn column2 in dictAllRecords.Columns)
                    {
                        // Every value is quoted and embedded quotes are doubled, so ab"c becomes
                        // "ab""c"; a DBNull cell writes as "".
                        string str = "\"" + row[column2.ColumnName].ToString().Replace("\"", "\"\"") + "\"";
                        str4 = str4 + str + ";";
                    }
                    if (str4.Length > 0)
                    {
                        str4 = str4.Substring(0, str4.Length - 1);
                    }
                    writer.WriteLine(str4);
                }
                writer.Close();
            }
            catch (Exception)
            {
                throw new Exception("Ошибка формирования файла csv.");
            }
            // The zip is built from the CSV just written; the constructor checks for this zip to
            // decide whether to skip rebuilding.
            Zipper.compress(UserID.TempFolder + "/" + m_fileName + ".zip", UserID.TempFolder, false, m_fileName + ".csv");
        }

        private static string[] splitString(string s)
        {
            char[] separator = new char[] { ',' };
            return s.Split(separator);
        }

        /// <summary>
        /// Splits on commas and keeps the first occurrence of each entry, dropping whitespace-only
        /// ones. Entries are not trimmed and comparison is case-sensitive, so ' a' and 'a' both
        /// stay.
        /// </summary>
        private ArrayList ToArrayList(string s)
        {
            ArrayList list = new ArrayList();
            string[] strArray = splitString(s);
            for (int i = strArray.GetLowerBound(0); i <= strArray.GetUpperBound(0); i++)
            {
                if (!list.Contains(strArray[i]) && (strArray[i].Trim() != ""))
                {
                    list.Add(strArray[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// Stored in WSCache under 'objCodeDictionary' rather than in the instance, so every
        /// ActXDictionary reads the same value.
        /// </summary>
        private string mainCodeDictionary
        {
            get
            {
                return (WSCache.Get("objCodeDictionary") as string);
            }
            set
            {
                WSCache.Set(value, "objCodeDictionary");
            }
        }

        public string UserFilter
        {
            get
            {
                // When a WhatPress value is cached, the filter becomes the single entry
                // 'code#value;', the column#value; shape that MainFilter splits; otherwise the
                // saved filter file text is used.
                if (!Utils.IsStringEmpty(this.WhatPress))
                {
                    return (this.mainCodeDictionary + "#" + this.WhatPress + ";");
                }
                return this.m_filter;
            }
        }

        public string WhatPress
        {
            get
            {
                return (WSCache.Get("WhatPress") as string);
            }
        }
    }
}
