/*
 * Builds a document list for one object. The constructors resolve the object's properties from a
 * link, load a column schema, and load the SQL that selects records, along with the CLOSE_CODE and
 * LINKED_OBJECT_CODE property values. Records load lazily through Source, which calls
 * RefreshAllRecords: it picks the result table by CreateMode, captions columns from the schema,
 * drops uncaptioned ones and rebuilds the row filter. The filter text is kept per user in a file
 * named by FileName, as are grid settings; RefreshFilterExpression turns it into a DataView
 * expression that FilteredSource applies and PagesCount pages. The column accessors each read one
 * schema row matched by FIELD_DATA, and DeleteDocuments runs a removal procedure for the given
 * links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Web.UI.WebControls;
using System.Xml.Linq;

namespace WebDKS
{    
    [Serializable]
    public partial class DocumentList
    {
        public enum CreateMode
        {
            /// <summary>
            /// Being the first member, this is also the mode of any instance built by a constructor
            /// that does not set m_createMode; the select result's first table is used as Source.
            /// </summary>
            Standard,
            /// <summary>
            /// Создается привязанный к выбранному дереву список.
            /// </summary>
            TreeNodeLinked,
            /// <summary>
            /// Создается привязанный к других объектам списка.
            /// </summary>
            Linked,
            /// <summary>
            /// Создается и заполняется документ с информацией о таблице
            /// </summary>
            WithTableInfo
        };

        /// <summary>
        /// Property value read in the preparation methods; RefreshAllRecords keeps a Source column
        /// with this name even when it has no caption.
        /// </summary>
        private string CLOSE_CODE;
        /// <summary>
        /// Property value read like CLOSE_CODE; a column of this name is likewise kept in Source
        /// without a caption.
        /// </summary>
        private string LINKED_OBJECT_CODE;

        /// <summary>
        /// Properties of the listed object; its Code drives every property lookup, and its Link is
        /// passed to the removal procedure.
        /// </summary>
        private ObjectProperties m_properties;
        private string m_selectRecordsMethodSql;
        /// <summary>
        /// Column metadata from WEB_GET_DOC_FIELD_COLUMNS, one row per field, matched by FIELD_DATA
        /// in every column accessor.
        /// </summary>
        private DataTable m_schema;
        /// <summary>
        /// First result table when the mode is WithTableInfo, otherwise null after a refresh.
        /// </summary>
        private DataTable m_info;
        /// <summary>
        /// Records of the list, filled on first access to Source.
        /// </summary>
        private DataTable m_source;
        [NonSerialized]
        private DataView m_filteredSource;
        /// <summary>
        /// Cached grid layout text, null until read from or written to its file.
        /// </summary>
        private string m_gridSettings;
        /// <summary>
        /// Cached filter text in the form "column#value;", null until read from or written to its
        /// file.
        /// </summary>
        private string m_stringFilter;
        private WebDKS.Toolbar m_toolBar;
        /// <summary>
        /// Row filter expression built by RefreshFilterExpression; an empty string means no
        /// filtering.
        /// </summary>
        private string m_sqlFilterValue = "";
        private CreateMode m_createMode;

        /// <summary>
        /// Создание списка объектов в модуле "Документы" по указанной ссылке.
        /// </summary>
        public DocumentList(string link)
        {
            // Uses m_createMode's default, so records come from the first result table and no
            // @nLink argument is added.
            PrepareDocListFromLink(link);
        }

        public DocumentList(string link,CreateMode mode)
        {
            // The mode is stored but, unlike the three-argument constructor with CreateMode, no
            // @nLink argument is appended to the select SQL.
            this.m_createMode = mode;
            PrepareDocListFromLink(link);
        }


        public DocumentList(string docLink, string tabLink)
        {
            // No lsf value is passed, so the schema query gets an empty @lsf.
            PrepareDocListFromLinkAndTabLink(docLink, tabLink, null);
        }

        public DocumentList(string docLink, string tabLink,string lsf)
        {
            PrepareDocListFromLinkAndTabLink(docLink, tabLink, lsf);
        }

        /// <summary>
        /// Создание списка привязанного к закладке объекта.
        /// </summary>
        /// <param name="docLink">
        /// Ссылка на объект с закладками.
        /// </param>
        /// <param name="nodeLink">
        /// Ссылка на узел в дереве закладок.
        /// </param>
        public DocumentList(string docLink, string nodeLink, CreateMode createMode)
        {
            // Standard treats the second link as a tab link, so the schema comes from the tab
            // path; any other mode uses the object's own schema and select SQL, narrowed by the
            // node link.
            if (createMode == CreateMode.Standard)
            {
                PrepareDocListFromLinkAndTabLink(docLink, nodeLink, null);
                return;
            }
            PrepareDocListFromLink(docLink);
            m_createMode = createMode;            
            // Adds @nLink as the first argument when the SQL has no parameters yet, otherwise
            // after the others: "exec P" becomes "exec P @nLink='7'", while "exec P @a=1" becomes
            // "exec P @a=1, @nLink='7'".
            m_selectRecordsMethodSql += m_selectRecordsMethodSql.IndexOf("@") == -1
                ? " @nLink=" + SqlLiteral(nodeLink)
                : ", @nLink=" + SqlLiteral(nodeLink);
        }

        /// <summary>
        /// Quotes a value as a T-SQL string literal by doubling embedded quotes; null gives ''. For
        /// example O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }



        /// <summary>
        /// Loads everything a plain list needs from the object link; the constructors call it
        /// before they change m_selectRecordsMethodSql.
        /// </summary>
        private void PrepareDocListFromLink(string link)
        {
            // Определили свойства объекта.
            m_properties = ObjectProperties.GetObjectProperty(link);
            // Stores the link the list was opened with on the properties object.
            m_properties.NavLink = link;
            // Определили процедуру выборки записей.
            m_selectRecordsMethodSql = SQLCommon.GetSystemObjectPropertyValue(
                m_properties.Code,
                "SELECT_RECORDS_METHOD_SQL");
            // спец. доработка для реестра отбора
            m_selectRecordsMethodSql = Utils.IsStringsEqual(m_properties.Code, "rm_selection_reest")
                ? "select 0 as CHECKED, 0 as DEL, 0 UPD, convert(bit,0) as LOCKED,* from RM_SEL_REESTR"
                : m_selectRecordsMethodSql;
            // Like the line above, this object code gets fixed select SQL instead of its stored
            // property; the same code also gets its own delete procedure in DeleteDocuments.
            if (Utils.IsStringsEqual(m_properties.Code, "RT_ANALITICS_REESTR"))
            {
                m_selectRecordsMethodSql = "select 0 as CHECKED, 0 as DEL, 0 UPD, convert(bit,0) as LOCKED,* from RT_ANALITICS_REESTR";
            }

            // Определили колонки списка.
            string sqlCommand = string.Format(
                @"exec WEB_GET_DOC_FIELD_COLUMNS @obj_code = '{0}', @prop_list = 'ASPTYPE, TITLE,VISIBLE, FIELD_DATA, EDITABLE, DICTIONARY, WIDTH', @cClass = '', @cWhere = 'VISIBLE&1 = 1'",
                m_properties.Code);
            // Only fields whose VISIBLE value has bit 1 set are returned, so the accessors find no
            // row for hidden fields and return their defaults.
            m_schema = SQLCommon.ExecuteDataSet(sqlCommand).Tables[0];
            // Определение кода окна связанного с данным

            // Определение проверочного кода процедуры открытия окна
            CLOSE_CODE = SQLCommon.GetUserObjectPropertyValue(m_properties.Code, "CLOSE_CODE").Trim();
            
            // Trimmed so that the case-insensitive name comparison in RefreshAllRecords matches
            // column names exactly.
            LINKED_OBJECT_CODE = SQLCommon.GetUserObjectPropertyValue(m_properties.Code, "LINKED_OBJECT_CODE").Trim();
            
        }

        /// <summary>
        /// Loads the schema for a tab of a document. The select SQL is not set here, only the
        /// properties, the schema and, for non-numeric tab links, the two property codes.
        /// </summary>
        private void PrepareDocListFromLinkAndTabLink(string docLink, string tabLink, string lsf)
        {
            // A numeric tab link means the tab belongs to this object, so the schema is requested
            // for "code tab"; otherwise the tab link itself is used as the object code.
            bool TabLinkIsNumber = Utils.IsNumber(tabLink);
            // The result is computed here but is not read anywhere below.
            bool IsNumber = Utils.IsNumber(docLink);

            // Определили свойства объекта.
            m_properties = ObjectProperties.GetObjectProperty(docLink);
            // Stores the document link on the properties object, as in PrepareDocListFromLink.
            m_properties.NavLink = docLink;
            // Определили колонки списка.
            string sqlCommand = TabLinkIsNumber
                                    ? string.Format(
                                        @"exec WEB_GET_DOC_FIELD_COLUMNS @obj_code = '{0} {1}', @lsf='{2}', @prop_list = 'ASPTYPE, TITLE,VISIBLE,EDITABLE, FIELD_DATA, VAL_TYPE, VAL_LEN, DICTIONARY, DICTIONARY_COLUMNS_LIST, DICTIONARY_FIELDS_LIST, FIELD_ALIAS, FIELD_KEY, FIXED, WIDTH', @cClass = ''",
                                        m_properties.Code.Replace("'", "''"), tabLink.Replace("'", "''"), (lsf ?? string.Empty).Replace("'", "''"))
                                    : string.Format(
                                        @"exec WEB_GET_DOC_FIELD_COLUMNS @obj_code = '{0}', @lsf='{1}', @prop_list = 'ASPTYPE, TITLE,VISIBLE,EDITABLE, FIELD_DATA, VAL_TYPE, VAL_LEN, DICTIONARY, DICTIONARY_COLUMNS_LIST, DICTIONARY_FIELDS_LIST, FIELD_ALIAS, FIELD_KEY, WIDTH, INPUT_MASK, DICTIONARY_ONE_ROW', @cClass = ''",
                                        (tabLink ?? string.Empty).Replace("'", "''"), (lsf ?? string.Empty).Replace("'", "''"));
            // Every value formatted into the query has its single quotes doubled. In the
            // numeric-tab form FIXED is requested, and in the other form INPUT_MASK and
            // DICTIONARY_ONE_ROW are requested instead.
            m_schema = SQLCommon.ExecuteDataSet(sqlCommand).Tables[0];
            // Определение кода окна связанного с данным
            if (!TabLinkIsNumber)
            {
                // With a numeric tab link this block is skipped, and CloseCode and
                // LinkedObjectCode keep their previous value, which is null for a new instance.
                CLOSE_CODE = SQLCommon.GetUserObjectPropertyValue(m_properties.Code, "CLOSE_CODE").Trim();

                LINKED_OBJECT_CODE = SQLCommon.GetUserObjectPropertyValue(m_properties.Code, "LINKED_OBJECT_CODE").Trim();

            }
        }

        /// <summary>
        /// Set by either preparation method, so it is available as soon as a constructor returns.
        /// </summary>
        public ObjectProperties Properties
        {
            get
                { return m_properties; }
        }

        public string CloseCode
        {
            get
                { return CLOSE_CODE; }
        }

        public DataTable Schema
        {
            get 
            { return m_schema; }
        }

        public string LinkedObjectCode
        {
            get
            { return LINKED_OBJECT_CODE; }
        }
        
        /// <summary>
        /// Number of rows per page for the current user; PagesCount divides by it.
        /// </summary>
        public int documentsInPage
        {
            get { return UserID.DocsInDocList(); }
        }
        
        /// <summary>
        /// Per-user, per-object key under which grid settings and filters are stored; for example
        /// user U with code C, link 10 and node tag T gives "UC10T".
        /// </summary>
        public string FileName
        {
            get
            {
                return string.Format(@"{0}{1}{2}{3}", UserID.Current.Name, Properties.Code.Trim(),Properties.Link.Trim(),Properties.NodeTag.Trim());
            }
        }

        /// <summary>
        /// Read lazily from the LAYOUTS/LISTREPORT folder of the user's temp folder. Setting it
        /// caches the value and writes it to the same file at once.
        /// </summary>
        public string GridSettings
        {
            get
            {
                // If the file read yields null, the cache stays empty and the file is read again
                // on the next access.
                m_gridSettings = m_gridSettings ?? DocumentFiles.GetTextFromFile(
                                                               string.Format(@"{0}/LAYOUTS/LISTREPORT/{1}", UserID.TempFolder, FileName));
                return m_gridSettings;
            }
            set
            {
                m_gridSettings = value;
                DocumentFiles.SaveTextToFile(FileName, string.Format(@"{0}/LAYOUTS/LISTREPORT", UserID.TempFolder), value);
            }
        }

        /// <summary>
        /// Same caching and persistence as GridSettings, under FILTERS/LISTFILTER.
        /// RefreshFilterExpression reads it to rebuild the row filter.
        /// </summary>
        public string StringFilter
        {
            get
            {
                m_stringFilter = m_stringFilter ?? DocumentFiles.GetTextFromFile(
                                                                 string.Format(@"{0}/FILTERS/LISTFILTER/{1}", UserID.TempFolder, FileName));
                return m_stringFilter;
            }
            set
            {
                m_stringFilter = value;
                DocumentFiles.SaveTextToFile(FileName, string.Format(@"{0}/FILTERS/LISTFILTER", UserID.TempFolder), value);
            }
        }

        /// <summary>
        /// Built once from the object's WEB_TOOLBAR property on first access, then reused.
        /// </summary>
        public Toolbar toolBar
        {
            get 
            {
                if (m_toolBar == null)
                {
                    string wtoolBar = SQLCommon.GetSystemObjectPropertyValue(m_properties.Code, "WEB_TOOLBAR");
                    m_toolBar = new Toolbar(wtoolBar);
                  

                }
                return m_toolBar;
            }
        }

        /// <summary>
        /// The first read triggers RefreshAllRecords, which also sets Info and the filter;
        /// assigning a table replaces the records without touching the filter or the view.
        /// </summary>
        public DataTable Source
        {
            get
            {
                if (m_source == null)
                    RefreshAllRecords();

                return m_source;
            }
            set {m_source = value;}
        }

        /// <summary>
        /// Extra table filled only in WithTableInfo mode.
        /// </summary>
        public DataTable Info
        {
            get { return m_info; }
            set { m_info = value; }
        }

        /// <summary>
        /// Returns a view over Source with the current filter expression.
        /// </summary>
        public DataView FilteredSource
        {
            get
            {
                // Creating the view reads Source, so the first access can run the select query.
                m_filteredSource = m_filteredSource ?? new DataView(Source);
                // Assigning RowFilter makes the view filter again, so the filter is only set when
                // it has changed.
                if (Utils.IsStringsEqual(m_filteredSource.RowFilter, m_sqlFilterValue))
                    return m_filteredSource;

                m_filteredSource.RowFilter = m_sqlFilterValue;
                return m_filteredSource;
            }
        }

        /// <summary>
        /// At least 1 even for an empty list: 45 rows at 20 per page gives ceil(2.25) = 3, and 0
        /// rows gives 0, which becomes 1.
        /// </summary>
        public int PagesCount
        {
            get
            {
                if (FilteredSource == null)
                    return 1;

                int count = (int)Math.Ceiling( (float)FilteredSource.Count / (float)documentsInPage);
                return count == 0 ? 1 : count;
  
            }
        }

        /// <summary>
        /// Обновляет все записи документа.
        /// </summary>
        public void RefreshAllRecords()
        {
            // Runs the select SQL and picks the records table by mode; any failure, including a
            // missing table, is rethrown as one exception carrying the mode, the SQL and the
            // original message.
            try
            {
                DataSet ds = SQLCommon.ExecuteDataSet(m_selectRecordsMethodSql);
                // TreeNodeLinked and WithTableInfo results carry the records in the second table,
                // so a one-table result fails here and is reported by the catch below.
                Source = m_createMode == CreateMode.TreeNodeLinked || m_createMode == CreateMode.WithTableInfo
                             ? ds.Tables[1]
                             : ds.Tables[0];
                Info = m_createMode == CreateMode.WithTableInfo ? ds.Tables[0] : null;
                
                if (Source == null)
                    throw new Exception("Не определены записи списка");
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Ошибка при получении записей списка [{0} :: {1}] :: {2}",
                                                  m_createMode,
                                                  m_selectRecordsMethodSql,
                                                  ex.Message));
            }

            // WithTableInfo keeps all columns with their own names. In the other modes each column
            // is captioned from the schema TITLE.
            if (m_createMode != CreateMode.WithTableInfo)
                for (var i = Source.Columns.Count - 1; i >= 0; i--)
                {
                    var col = Source.Columns[i];
                    var name = col.ColumnName;

                    var title = ColumnCaption(name);
                
                    col.Caption = title;

                    // These columns are kept even without a title, because they hold state: the
                    // access rights, the checked mark, and the CLOSE_CODE and LINKED_OBJECT_CODE
                    // columns.
                    if (name.ToLower() == "accessrights" ||   name.ToLower() == "checked" ||  
                        name.ToLower() == CloseCode.ToLower() || name.ToLower() == LinkedObjectCode.ToLower())
                        continue;

                    // Columns with no single schema row, or with an empty or "NO CAPTION" title,
                    // are dropped from Source.
                    if (title == "NO CAPTION" || title == "")
                        Source.Columns.Remove(col);
                }

            // The filter is rebuilt before the new view is made, so the next FilteredSource read
            // applies the current filter text to the fresh records.
            RefreshFilterExpression();
            m_filteredSource = new DataView(Source);
        }

        /// <summary>
        /// Turns the StringFilter text into a DataView filter expression stored in
        /// m_sqlFilterValue. Each column#value entry becomes one condition chosen by the column's
        /// type in Source, and the conditions are joined with AND.
        /// </summary>
        public void RefreshFilterExpression()
        {
            // StringDictionary stores its keys in lower case and throws on a duplicate key, so a
            // column listed twice in the filter text makes this method fail.
            StringDictionary filterColumns = new StringDictionary();
            string filterText = StringFilter;
            string[] filters = filterText != null ? filterText.Split(';') : null;
            // The last segment after the final ';' is never read, so every entry must end with
            // ';'. For example, "NAME#ab;SUM#_empty_;" splits into three parts, and only the first
            // two are used.
            if (filters != null)
                for (int i = 0; i < filters.Length - 1; i++)
                {
                    string[] keyValue = filters[i].Split('#');
                    // An entry with no '#', or with a '#' inside its value, does not split into
                    // exactly two parts and is ignored.
                    if (keyValue.Length == 2) filterColumns.Add(keyValue[0], keyValue[1]);
                }

            StringBuilder sqlFilterValue = new StringBuilder();
            foreach (DictionaryEntry pair in filterColumns)
            {
                if (pair.Value.ToString() != string.Empty)
                {
                    // GetColumnDataType compares names case-insensitively, which matches the
                    // lower-case keys. A column missing from Source gives null, and the entry adds
                    // nothing.
                    var type = GetColumnDataType(pair.Key.ToString());
                    // Для строковых типов
                    if (type == typeof(string))
                    {
                        // "_empty_" is the marker for blank values: it matches null or '' for
                        // strings, null for dates, and null or 0 for numbers.
                        if (pair.Value.ToString() == "_empty_")
                            sqlFilterValue.AppendFormat("({0} is null OR {0} = '') AND ", pair.Key, pair.Value);
                        else
                        {
                            var val = pair.Value.ToString();
                            // A value with no '%' at either end becomes a contains-match, so "abc"
                            // gives "name like '%abc%'". A value that already starts or ends with
                            // '%' is used as typed.
                            if (val.TrimEnd('%') == val && val.TrimStart('%') == val)
                            {
                                var s = '%';
                                var Outs = val.TrimStart('%');
                                val = s + Outs.TrimEnd('%') + '%';
                            }

                            sqlFilterValue.AppendFormat("{0} like '{1}' AND ", pair.Key, val.Replace("'", "''"));
                        }
                    }

                    // Для дат
                    if (type == typeof(DateTime))
                    {
                        if (pair.Value.ToString() == "_empty_")
                            sqlFilterValue.AppendFormat("({0} is null) AND ", pair.Key, pair.Value);
                        else
                            sqlFilterValue.AppendFormat("{0} = '{1}' AND ", pair.Key, pair.Value.ToString().Replace("'", "''"));
                    }

                    // Для десятичных чисел
                    if (type == typeof (decimal))
                    {
                        decimal q;
                        // Text that is neither the marker nor a valid number is skipped instead of
                        // becoming a condition. The same rule holds for the short, byte, int and
                        // long blocks below.
                        if (pair.Value.ToString() != "_empty_" && !decimal.TryParse((string)pair.Value, out q)) continue;
                        if (pair.Value.ToString() == "_empty_")
                            sqlFilterValue.AppendFormat("({0} is null OR {0} = '0') AND ", pair.Key, pair.Value);
                        else
                            sqlFilterValue.AppendFormat("{0} = '{1}' AND ", pair.Key, pair.Value);
                    }

                    // для Int16
                    if (type == typeof (short))
                    {
                        short q;
                        if (pair.Value.ToString() != "_empty_" && !short.TryParse((string) pair.Value, out q)) continue;
                        if (pair.Value.ToString() == "_empty_")
                            sqlFilterValue.AppendFormat("({0} is null OR {0} = '0') AND ", pair.Key, pair.Value);
                        else
                            sqlFilterValue.AppendFormat("{0} = '{1}' AND ", pair.Key, pair.Value);
                    }

                    // для Byte
                    if (type == typeof(byte))
                    {
                        byte q;
                        if (pair.Value.ToString() != "_empty_" && !byte.TryParse((string)pair.Value, out q)) continue;
                        if (pair.Value.ToString() == "_empty_")
                            sqlFilterValue.AppendFormat("({0} is null OR {0} = '0') AND ", pair.Key, pair.Value);
                        else
                            sqlFilterValue.AppendFormat("{0} = '{1}' AND ", pair.Key, pair.Value);
                    }

                    // Для целых чисел
                    if (type == typeof(int))
                    {
                        int q;
                        if (pair.Value.ToString() != "_empty_" && !int.TryParse((string)pair.Value, out q)) continue;
                        if (pair.Value.ToString() == "_empty_")
                            sqlFilterValue.AppendFormat("({0} is null OR {0} = '0') AND ", pair.Key, pair.Value);
                        else
                            sqlFilterValue.AppendFormat("{0} = '{1}' AND ", pair.Key, pair.Value);
                    }

                    // Для длинных целых чисел
                    if (type == typeof(long))
                    {
                        long q;
                        if (pair.Value.ToString() != "_empty_" && !long.TryParse((string)pair.Value, out q)) continue;
                        if (pair.Value.ToString() == "_empty_")
                            sqlFilterValue.AppendFormat("({0} is null OR {0} = '0') AND ", pair.Key, pair.Value);
                        else
                            sqlFilterValue.AppendFormat("{0} = '{1}' AND ", pair.Key, pair.Value);
                    }
                }
            }

            // Removes the last " AND " (five characters). For example, "a = '1' AND " becomes "a =
            // '1'". With no conditions the builder is empty and the filter stays "".
            if (sqlFilterValue.Length > 4)
                sqlFilterValue.Remove(sqlFilterValue.Length - 5, 5);

            m_sqlFilterValue = sqlFilterValue.ToString();
        }

        /// <summary>
        /// Runs a raw Select expression on the schema table, for callers that need more than one
        /// field's row.
        /// </summary>
        public DataRow[] GetDataRows(string selectExpression)
        {
            return m_schema.Select(selectExpression);
        }

        /// <summary>
        /// The pattern for all column accessors: find the schema row whose FIELD_DATA equals the
        /// name. If there is not exactly one row, the schema lacks the column, or the value is
        /// empty, return the default, here "".
        /// </summary>
        public string ColumnKey(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return string.Empty;

            if (!m_schema.Columns.Contains("OBJ_CODE")) return string.Empty;
            if (Utils.IsStringEmpty(findedRow[0]["OBJ_CODE"])) return string.Empty;

            return findedRow[0]["OBJ_CODE"].ToString().Trim();
        }

        public string ColumnCaption(string columnName)
        {
            // RefreshAllRecords uses this; an empty result there means the column is removed from
            // Source.
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return  string.Empty;

            if (!m_schema.Columns.Contains("TITLE")) return string.Empty;
            if (Utils.IsStringEmpty(findedRow[0]["TITLE"])) return string.Empty;

            return findedRow[0]["TITLE"].ToString().Trim();
        }

        public int ColumnValType(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            // -1 marks "unknown", as in ColumnValLen.
            if (findedRow.Length != 1) return -1;

            if (!m_schema.Columns.Contains("VAL_TYPE")) return -1;
            if (Utils.IsStringEmpty(findedRow[0]["VAL_TYPE"])) return -1;

            return Convert.ToInt32(findedRow[0]["VAL_TYPE"]);
        }

        public int ColumnVisible(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            // 0 is the default, used when the field is missing or has no VISIBLE value.
            if (findedRow.Length != 1) return 0; // Invisible

            if (!m_schema.Columns.Contains("VISIBLE")) return 0; // Invisible
            if (Utils.IsStringEmpty(findedRow[0]["VISIBLE"])) return 0; //Invisible

            return Convert.ToInt32(findedRow[0]["VISIBLE"]);
        }

        public int ColumnValLen(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return -1;

            if (!m_schema.Columns.Contains("VAL_LEN")) return -1;
            if (Utils.IsStringEmpty(findedRow[0]["VAL_LEN"])) return -1;

            return Convert.ToInt32(findedRow[0]["VAL_LEN"]);
        }

        /// <summary>
        /// Looks in Source, not in the schema, so reading it can load the records. The name match
        /// ignores case, and null means no such column.
        /// </summary>
        public Type GetColumnDataType(string key)
        {
            foreach (DataColumn c in Source.Columns)
            {
                if (c.ColumnName.ToLower() == key.ToLower())
                {
                    return c.DataType;
                }
            }

            return null;
        }

        public string Dictionary(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return string.Empty;

            if (!m_schema.Columns.Contains("DICTIONARY")) return string.Empty;
            if (Utils.IsStringEmpty(findedRow[0]["DICTIONARY"])) return string.Empty;

            return findedRow[0]["DICTIONARY"].ToString().Trim();
        }
        
        public string DictionaryColumnsList(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return string.Empty;

            if (!m_schema.Columns.Contains("DICTIONARY_COLUMNS_LIST")) return string.Empty;
            if (Utils.IsStringEmpty(findedRow[0]["DICTIONARY_COLUMNS_LIST"])) return string.Empty;

            return findedRow[0]["DICTIONARY_COLUMNS_LIST"].ToString().Trim();
        }

        public string DictionaryFieldsList(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return string.Empty;

            if (!m_schema.Columns.Contains("DICTIONARY_FIELDS_LIST")) return string.Empty;
            if (Utils.IsStringEmpty(findedRow[0]["DICTIONARY_FIELDS_LIST"])) return string.Empty;

            return findedRow[0]["DICTIONARY_FIELDS_LIST"].ToString().Trim();
        }

        /// <summary>
        /// DICTIONARY_ADD_WHERE is not in either prop_list this class requests, so it is only found
        /// if the procedure returns it anyway; otherwise this gives "".
        /// </summary>
        public string DictionaryAddWhere(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return string.Empty;

            if (!m_schema.Columns.Contains("DICTIONARY_ADD_WHERE")) return string.Empty;
            if (Utils.IsStringEmpty(findedRow[0]["DICTIONARY_ADD_WHERE"])) return string.Empty;

            return findedRow[0]["DICTIONARY_ADD_WHERE"].ToString().Trim();
        }

        public string ColumnAspType(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return string.Empty;

            if (!m_schema.Columns.Contains("ASPTYPE")) return string.Empty;
            if (Utils.IsStringEmpty(findedRow[0]["ASPTYPE"])) return string.Empty;

            return findedRow[0]["ASPTYPE"].ToString().Trim();
        }

        /// <summary>
        /// Returns the order as text, with "0" as the default.
        /// </summary>
        public string GetColumnOrder(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return "0";

            if (!m_schema.Columns.Contains("ORDERS")) return "0";
            if (Utils.IsStringEmpty(findedRow[0]["ORDERS"])) return "0";

            return findedRow[0]["ORDERS"].ToString().Trim();
        }

        /// <summary>
        /// INPUT_MASK is only requested in the non-numeric tab-link schema query.
        /// </summary>
        public string InputMask(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return "";

            if (!m_schema.Columns.Contains("INPUT_MASK")) return "";
            if (Utils.IsStringEmpty(findedRow[0]["INPUT_MASK"])) return "";

            return findedRow[0]["INPUT_MASK"].ToString().Trim();
        }

        /// <summary>
        /// False unless exactly one schema row has a non-empty DICTIONARY_ONE_ROW value that
        /// converts to true.
        /// </summary>
        public bool DictionaryOneRow(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return false;

            if (!m_schema.Columns.Contains("DICTIONARY_ONE_ROW")) return false;
            if (Utils.IsStringEmpty(findedRow[0]["DICTIONARY_ONE_ROW"])) return false;

            return Convert.ToBoolean(findedRow[0]["DICTIONARY_ONE_ROW"]);
        }

        /// <summary>
        /// FIXED is only requested in the numeric tab-link schema query, so other lists always get
        /// 0.
        /// </summary>
        public int ColumnFixedValue(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return 0; 

            if (!m_schema.Columns.Contains("FIXED")) return 0;
            if (Utils.IsStringEmpty(findedRow[0]["FIXED"])) return 0; 

            return Convert.ToInt32(findedRow[0]["FIXED"]);
        }


        /// <summary>
        /// Определение признака - можно ли редактировать данное поле или нет
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public bool IsEditable(string columnName)
        {
            // Unlike the other accessors, this defaults to editable when the field or the EDITABLE
            // column is missing. Once the column exists, only the value "1" makes the field
            // editable.
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return true;

            if (!m_schema.Columns.Contains("EDITABLE")) return true;
            return Utils.IsStringsEqual(findedRow[0]["EDITABLE"], "1");
        }

        /// <summary>
        /// 0 means no width is set.
        /// </summary>
        public int Width(string columnName)
        {
            DataRow[] findedRow = m_schema.Select(string.Format("[FIELD_DATA] = '{0}'", columnName));
            if (findedRow.Length != 1) return 0;

            if (!m_schema.Columns.Contains("WIDTH")) return 0;
            if (Utils.IsStringEmpty(findedRow[0]["WIDTH"])) return 0;

            return Convert.ToInt32(findedRow[0]["WIDTH"]);
        }

        // Список объектов
        public DataSet DeleteDocuments(string documentsLinks)
        {
            // Null or empty input deletes nothing and returns null instead of a result set.
            if (documentsLinks == null) return null;
            if (documentsLinks.Length == 0) return null;

            // The selection registry passes only the first comma-separated link to its own
            // procedure, so "5, 6" deletes just 5. Other objects pass the object link and the
            // whole list to WEB_REMOVE_DOC.
            string sqlCommand = Utils.IsStringsEqual(m_properties.Code, "RM_SELECTION_REEST")
                                    ? string.Format("exec RM_DELETE_SELECTION {0}", SqlLiteral(documentsLinks.Split(new[] { ',' })[0].Trim()))
                                    : string.Format("exec WEB_REMOVE_DOC @Object={0}, @Links='{1}'",
                                                    m_properties.Link, documentsLinks.Replace("'", "''"));
            // This code replaces the command built above with its own procedure, which also takes
            // only the first link.
            if( Utils.IsStringsEqual(m_properties.Code, "RT_ANALITICS_REESTR"))
            {
                sqlCommand = string.Format("exec RT_DELETE_ANALITICS {0}", SqlLiteral(documentsLinks.Split(new[] {','})[0].Trim()));
            }

            try
            {
                return SQLCommon.ExecuteDataSet(sqlCommand);
            }
            catch (Exception ex)
            {
                // Adds a deletion note to the exception's HelpLink before rethrowing the same
                // exception object.
                ex.HelpLink += "<br>Ошибка удаления документа(-ов)";
                throw ex;
            }
        }
    }
}
