/*
 * Turns the result sets of the DOC_EDIT stored procedure into tab descriptions, and turns the tab
 * data back into SQL. Report.ReportCreate builds the DOC_EDIT call and reshapes the returned
 * DataSet in CorrectRGBtables. It then makes one WebTab per usable data table and saves each table
 * to a file and to the ASP.NET cache, under names built from rn, code, link and nodeTag. The
 * column types gathered while loading are kept in m_columnTypes. The CREATE TABLE and INSERT
 * script members later read them to copy tab data into #temporary tables, so these members work
 * only after ReportCreate has filled m_Tabs. WebTabControls.DrawAndFill renders the controls of
 * one tab into a web container, and CustomDateTime reorders date strings between day-month-year
 * and year-month-day layouts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Web;
using Keysystems.Repmaker;
using Infragistics.WebUI.UltraWebGrid;
using Microsoft.ApplicationBlocks.Data;
using Specialized = System.Collections.Specialized;

namespace WebDKS
{
    // Общий класс для закладок
    // В нем определены параметры и типы закладок
    // такие как дерево, таблица, 
    // на основе закладок создаются элементы UI для редактирования данных в WEB форме
    [Serializable]
    public class WebTabControls
    {
        /// <summary>
        /// Renders one tab: a heading label, a hidden field with the tab alias, then every control
        /// described in the tab's file. Each control is drawn before any is filled. All control
        /// codes are joined with '^' into the controlIDs hidden field, so codes A and B give
        /// 'A^B^'. Controls that carry a dictionary parameter are listed as 'code,param;' in
        /// tab.dap. ctrlCollection is handed back to the caller.
        /// </summary>
        public static void DrawAndFill(WebTab tab, System.Web.UI.WebControls.WebControl container, out ControlsCollection ctrlCollection)
        {
            Utils.CreateLabel("LabelText", "&nbsp;&nbsp;&nbsp;" + tab.name + "<hr />", System.Drawing.Color.Blue, container.Controls);

            Utils.CreateHiddenField(string.Format("tabAlias_{0}", tab.index), tab.alias, container.Controls);
            
            // dtTabControls is disposed when this block ends, right after ControlsCollection has
            // been built from it.
            using (DataTable dtTabControls = DocumentFiles.LoadDTfromFile(tab))
            {
               // When tab.link is the string "0", the document code is passed to
               // ControlsCollection instead of the link.
               string code = tab.link == "0" ? tab.codeDocument : tab.link;
               ctrlCollection = new ControlsCollection(code, dtTabControls);
            }
            
            string sID = "";
            string dop = "";
            foreach (ControlTemplate controlItem in ctrlCollection.ControlTemplatesList)
            {
                controlItem.Draw(container);
                sID += string.Format("{0}^", controlItem._objCode);
                dop += Utils.IsStringEmpty(controlItem._dictionaryAddParametr) ? "" : (string.Format("{0},{1};", controlItem._objCode, controlItem._dictionaryAddParametr));
            }
            tab.dap = dop;
            Utils.CreateHiddenField("controlIDs", sID, container.Controls);
            // Fill runs in a second pass. By then every control of the tab has been drawn and the
            // controlIDs field has been added.
            foreach (ControlTemplate controlItem in ctrlCollection.ControlTemplatesList)
            {
                controlItem.Fill();
            }
            // This field takes tab.dap as it stands after the Fill pass, not only the value
            // assigned before that pass.
            Utils.CreateHiddenField("dictionaryAddParametrs", tab.dap, container.Controls);
            // Post-processing covers every WebControl in the container, including the heading
            // label and any control placed there before this call. In a table-of-tables tab each
            // one is disabled, and in every tab each inline TOP is moved down 30px to make room
            // for the button row. Children that are not WebControls are skipped.
            foreach (System.Web.UI.Control ctrl in container.Controls)
            {
                if (!(ctrl is System.Web.UI.WebControls.WebControl))
                    continue;
                string style = ((System.Web.UI.WebControls.WebControl)ctrl).Attributes["style"] ?? "";
                if (tab.IsTableOfFormTables)
                ((System.Web.UI.WebControls.WebControl)ctrl).Enabled = false;
                // Example: 'LEFT:10px;TOP:40px;' splits into 'LEFT:10px', 'TOP:40px' and an empty
                // part, and is rebuilt as 'LEFT:10px;TOP:70px'; TrimEnd drops the trailing ';'.
                // The match is case-sensitive, so 'top:' is left as it is. The TOP value must be
                // an integer with an optional 'px', or Convert.ToInt32 throws.
                string[] ss = style.Split(';');
                for (int i = 0; i < ss.Length; i++)
                {
                    string s = ss[i];
                    if (s.IndexOf("TOP:") > -1)
                    {
                        string[] top = s.Split(':');
                        string newTop = top[1].Replace("px", "").Trim();
                        newTop = Convert.ToInt32(newTop) + 30 + "px"; // For button row
                        ss[i] = "TOP:" + newTop;
                    }
                }
                style = "";
                foreach (string s in ss)
                {
                    style += s + ";";
                }
                style = style.TrimEnd(';');
                ((System.Web.UI.WebControls.WebControl)ctrl).Attributes["style"] = style;
            }
        }
    }

    /// <summary>
    /// Static helpers that reorder date strings between four layouts: YMD 'yyyymmdd', DMY
    /// 'ddmmyyyy', and the dotted forms YMDP 'yyyy.mm.dd' and DMYP 'dd.mm.yyyy'. The string
    /// converters check only the length and the dot positions, not that the parts are digits. They
    /// return an empty string for any input layout they do not handle.
    /// </summary>
    [Serializable]
    public class CustomDateTime
    {
        // DF - Date Format
        public enum DF { YMD = 0, DMY, DMYP, YMDP, }; 

        /// <summary>
        /// DMY input is returned unchanged. YMD input must have 8 characters, and 'aaaabbcc'
        /// becomes 'ccbbaaaa'. YMDP input 'aaaa.bb.cc' also becomes 'ccbbaaaa'. A wrong length, a
        /// wrong dot position or DMYP input gives ''.
        /// </summary>
        public static string ConvertToDMY(string date, DF df)
        {
            // Конвертация даты к формату dmy
            if (df == DF.DMY)
                return date;
            if (df == DF.YMD)
            {
                if (date.Length != 8)
                    return "";
                else
                {
                    string y = date.Substring(0, 4);
                    string m = date.Substring(4, 2);
                    string d = date.Substring(6, 2);
                    return string.Format("{0}{1}{2}", d, m, y);
                }
            }
            else if (df == DF.YMDP)
            {
                if (date.Length != 10)
                    return "";
                else
                {
                    // IndexOf finds the first dot and LastIndexOf the last, so the first dot must
                    // sit at index 4 and the last at index 7.
                    if (date.IndexOf('.') != 4)
                        return "";
                    if (date.LastIndexOf('.') != 7)
                        return "";
                    else
                    {
                        string[] dd = date.Split('.');
                        return string.Format("{0}{1}{2}", dd[2], dd[1], dd[0]);
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Same checks as ConvertToDMY, but the output keeps dots: YMD 'aaaabbcc' and YMDP
        /// 'aaaa.bb.cc' both become 'cc.bb.aaaa'. DMY input, like any other unhandled case, gives
        /// ''.
        /// </summary>
        public static string ConvertToDMYP(string date, DF df)
        {
            // Конвертация даты к формату dmyp
            if (df == DF.DMYP)
                return date;
            if (df == DF.YMD)
            {
                if (date.Length != 8)
                    return "";
                else
                {
                    string y = date.Substring(0, 4);
                    string m = date.Substring(4, 2);
                    string d = date.Substring(6, 2);
                    return string.Format("{0}.{1}.{2}", d, m, y);
                }
            }
            else if (df == DF.YMDP)
            {
                if (date.Length != 10)
                    return "";
                else
                {
                    if (date.IndexOf('.') != 4)
                        return "";
                    if (date.LastIndexOf('.') != 7)
                        return "";
                    else
                    {
                        string[] dd = date.Split('.');
                        return string.Format("{0}.{1}.{2}", dd[2], dd[1], dd[0]);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Uses DateTime.ToShortDateString, so the layout and separators follow the current thread
        /// culture, not the fixed 'ddmmyyyy' of the string overload.
        /// </summary>
        public static string ConvertToDMY(DateTime dt)
        {
            // Конвертация даты к формату dmy
            return dt.ToShortDateString();
        }
        /// <summary>
        /// Day and month are not zero-padded: day 5 of month 3 gives '5.3.' followed by the year.
        /// </summary>
        public static string ConvertToDMYP(DateTime dt)
        {
            // Конвертация даты к формату dmyp
            return string.Format("{0}.{1}.{2}", dt.Day, dt.Month, dt.Year);
        }
        public static string ConvertToYMD(DateTime dt)
        {
            // Month and day are padded to two digits by hand, so month 3, day 5 gives the year
            // followed by '0305'. The year is written as is.
            string currDateYMD = string.Format("{0}{1}{2}", dt.Year, dt.Month > 9 ? dt.Month.ToString() : "0" + dt.Month.ToString(), dt.Day > 9 ? dt.Day.ToString() : "0" + dt.Day.ToString());
            return currDateYMD;
        }
        /// <summary>
        /// DMY input of 8 characters 'ddmmyyyy' becomes 'yyyymmdd'. DMYP input must have 10
        /// characters with dots at indexes 2 and 5; its day, month and year are read at fixed
        /// offsets. YMDP input, like any other unhandled case, gives ''.
        /// </summary>
        public static string ConvertToYMD(string date, DF df)
        {
            // Конвертация даты к формату ymd
            if (df == DF.YMD)
                return date;
            if (df == DF.DMY)
            {
                if (date.Length != 8)
                    return "";
                else
                {
                    string d = date.Substring(0, 2);
                    string m = date.Substring(2, 2);
                    string y = date.Substring(4, 4);
                    return string.Format("{0}{1}{2}", y, m, d);
                }
            }
            else if (df == DF.DMYP)
            {
                if (date.Length != 10)
                    return "";
                else
                {
                    if (date.IndexOf('.') != 2)
                        return "";
                    if (date.LastIndexOf('.') != 5)
                        return "";
                    else
                    {
                        string d = date.Substring(0, 2);
                        string m = date.Substring(3, 2);
                        string y = date.Substring(6, 4);
                        return string.Format("{0}{1}{2}", y, m, d);
                    }
                }
            }
            return "";
        }



    }

    // Класс описывающий переменные порта форм-документов
    [Serializable]
    public class Report
    {
        /// <summary>
        /// Row index, within the tab description table, of the tree tab. ReportCreate overwrites it
        /// for each type-3 tab, so with several tree tabs the last one wins; with none it stays 0.
        /// </summary>
        int m_idxTabTree = 0; // Индекс таблицы в таблице, описывающей переменные порта иерархии документов (таблица закладок)
        /// <summary>
        /// Passed to Utils.GetDataTables in ReportCreate. The script builders read it with keys of
        /// the form column name + '_' + OLD_INDEX_IN_START_DS, e.g. 'col_2' for a column of the
        /// table that was second in the DOC_EDIT result.
        /// </summary>
        Hashtable m_columnTypes; // Массив типов таблиц, описывающих закладки переменных порта

        /// <summary>
        /// Each read loads the DataSet that ReportCreate saved under m_fileName. That DataSet is
        /// the state after CorrectRGBtables and after the tables were renamed to their aliases.
        /// </summary>
        public DataSet Values { get { return DocumentFiles.LoadDSfromFile(m_fileName); } } // Возвращает датасет, определяющий переменные порта
        /// <summary>
        /// Holds WebTab objects in data-table order. Tabs of an unhandled TABLE_TYPE are not added,
        /// so a position in this list can differ from WebTab.index.
        /// </summary>
        private ArrayList m_Tabs = null; // Массив таблиц, таблиц описывающих закладки переменных порта
        public ArrayList Tabs { get { return m_Tabs; } } // Возвращает таблицы описывающие закладки переменных порта

        /// <summary>
        /// Has the form 'code_link_nodeTag' and is set by ReportCreate. Each tab file name puts rn
        /// in front of it and the tab number after it.
        /// </summary>
        string m_fileName = null; // Имя файла с данными для каждой таблицы (директория output)

        public int IdxTabTree { get { return m_idxTabTree; } } // Возвращает idx таблицы, содержащей узлы иерархии  

        /// <summary>
        /// Assigned only through the out parameter of Utils.GetObjectAccessRights. For the node
        /// with tag -1000 that call is skipped and the field is not set.
        /// </summary>
        string m_statusText = null; // Статус документа, при разблокировании закрывает чтение переменных порта
        public string StatusText { get { return m_statusText; } }

        bool m_IsTableOfFormTables = false; // Является ли текущий документ таблицой в таблицах
        public bool IsTableOfFormTables { get { return m_IsTableOfFormTables; } }

        bool m_IsCanEdit = false; // Есть ли право на редактирование данной формы документа
        public bool IsCanEdit { get { return m_IsCanEdit; } }

        public Report(string code, string link, string nodeTag, TIP tip, string rn, string isHeader, string formCode, string linksMDKS)
        {
            // IsTableOfFormTables определяется в ReportCreate в зависимости от code

            ReportCreate(code, link, nodeTag, tip, rn, isHeader, -1, formCode, linksMDKS, null);
        }

        public Report(string code, string link, string nodeTag, TIP tip, string rn, string isHeader, string formCode)
        {
            // IsTableOfFormTables определяется в ReportCreate в зависимости от code

            ReportCreate(code, link, nodeTag, tip, rn, isHeader, -1, formCode, "", null);
        }

        public Report(string code, string link, string nodeTag, TIP tip, string rn, string isHeader, int delEmptyRow)
        {
            // IsTableOfFormTables определяется в ReportCreate в зависимости от code

            ReportCreate(code, link, nodeTag, tip, rn, isHeader, delEmptyRow, "rep", "", null);
        }

        /// <summary>
        /// printOptions goes on to Utils.GetDataTables together with the query text.
        /// </summary>
        public Report(string code, string link, string nodeTag, TIP tip, string rn, string isHeader, DataSet printOptions)
        {
            // IsTableOfFormTables определяется в ReportCreate в зависимости от code

            ReportCreate(code, link, nodeTag, tip, rn, isHeader, -1, "rep", "", printOptions);
        }

        string QueryForData(string code, string link, string nodeTag, int delEmptyRow, string isHeader, string linksMDKS)
        {
            // Формирование скрипта на определение переменных порта UDRGrid в зависимости от входных параметров            
            string execScriptForData;
            try
            {
                // linksMDKS arrives separated by '_sep_' and becomes a comma list without the
                // trailing comma. A null or empty value is left unchanged, and string.Format
                // writes null as empty text.
                if (!Utils.IsStringEmpty(linksMDKS))
                    linksMDKS = linksMDKS.Replace("_sep_", ",").TrimEnd(',').Replace("'", "''");
                link = (link ?? "").Replace("'", "''");
                nodeTag = (nodeTag ?? "").Replace("'", "''");
                isHeader = (isHeader ?? "").Replace("'", "''");
                if (Utils.IsNumber(code))
                {
                    if (delEmptyRow == -1)
                        execScriptForData = string.Format("DOC_EDIT @iCode={0},@biLink='{1}',@iNodeTag='{2}',@cParam='{3}'", code, link, nodeTag, linksMDKS);
                    else
                        execScriptForData = string.Format("DOC_EDIT @iCode={0},@biLink='{1}',@iNodeTag='{2}',@bDeleteEmptyRows={3},@cParam='{4}'", code, link, nodeTag, delEmptyRow, linksMDKS);
                }
                else
                {
                    // A non-numeric code is looked up in s_objects, and its link value is used as
                    // the numeric @iCode. This form of the call also passes @bNavLink=0 and
                    // @bIsHeader.
                    string v_code = SQLCommon.ExecuteScalar(string.Format("select link from s_objects where code='{0}'", (code ?? "").Replace("'", "''")));
                    if (delEmptyRow == -1)
                        execScriptForData = string.Format("DOC_EDIT @iCode={0},@biLink='{1}',@iNodeTag='{2}',@bNavLink=0,@bIsHeader='{3}',@cParam='{4}'", v_code, link, nodeTag, isHeader, linksMDKS);
                    else
                        execScriptForData = string.Format("DOC_EDIT @iCode={0},@biLink='{1}',@iNodeTag='{2}',@bNavLink=0,@bIsHeader='{3}',@bDeleteEmptyRows={4},@cParam='{5}'", v_code, link, nodeTag, isHeader, delEmptyRow, linksMDKS);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and rethrown as a plain Exception that carries only the
                // message text.
                string err =string.Format("Ошибка QueryForData(...) \r\n {0}",ex.Message);
                Logger.ERROR(err);
                throw new Exception(err);
            }
            return execScriptForData;
        }

        /// <summary>
        /// The steps run in a fixed order: build and run the query, reshape the result, decide
        /// table-of-tables mode and edit rights, then make one WebTab per data table. Tables[0]
        /// lists the tabs with one row per data table, so data table i is described by row i-1.
        /// CorrectRGBtables keeps that pairing when it drops type-21 tables. Data goes to files and
        /// to HttpContext.Current.Cache, so a current HttpContext is required.
        /// </summary>
        public void ReportCreate(string code, string link, string nodeTag, TIP tip, string rn, string isHeader, int delEmptyRow, string formCode, string linksMDKS, DataSet printOptions)
        {
            // Создает массив таблиц, описывающий переменные порта UDRGrid в зависимости от входных параметров
            // В формируемой таблице всего на единицу больше таблиц чем вкладок в переменных порта UDRGrid. Это сделано для того
            // чтобы присоединять к таблице m_Tabs[0] массив DO_ID дочерних строк для того чтобы отобразить иерархию закладок и 
            // закладок иерархии
            try
            {
                Logger.INFO(string.Format("Начало ReportCreate(code={0}, link={1}, nodeTag={2}, tip={3}, rn={4}, isHeader={5}, delEmptyRow={6})", code, link, nodeTag, tip, rn, isHeader, delEmptyRow));
                
                // Encodes formCode as UTF-8, converts those bytes to code page 1251, and decodes
                // the result as UTF-8 again. Inside this method the converted string is used only
                // in the filter-settings file name.
                formCode = System.Text.Encoding.UTF8.GetString(
                           System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1251), System.Text.Encoding.UTF8.GetBytes(formCode)
                           )
                           );
                
                // Определили имя файла записи DataSet
                m_fileName = string.Format("{0}_{1}_{2}", code, link, nodeTag);
                // Открыли массив таблиц 
                 m_Tabs = new System.Collections.ArrayList(); 
                 // A new table is created on every call, so column types from an earlier
                 // ReportCreate on the same object are dropped.
                 m_columnTypes = new Hashtable(100);
                string execScriptForData = QueryForData(code, link, nodeTag, delEmptyRow, isHeader, linksMDKS);
                Logger.DEBUG(string.Format("запрос для получения данных QueryForData(...) = {0}", execScriptForData));
                // GetDataTables receives the query, m_columnTypes and printOptions. The returned
                // DataSet is disposed when this block ends, after every table has been written to
                // file and cache.
                using (DataSet WEBGrid = Utils.GetDataTables(execScriptForData, m_columnTypes, printOptions))
                {
                    // Скорректировали таблицы WEBGrid, поскольку отказались от использования таблицы DO_LINK,
                    // бывшей в результате на первом месте. Также ввели помимо row_id еще link_open_code
                    CorrectRGBtables(WEBGrid);

                    // Определяем, является ли текущий документ таблицей в таблицах
                    DataTable dt = WEBGrid.Tables[0];
                    m_IsTableOfFormTables = false;
                    // Table-of-tables mode applies only when code is 'report_forms_tables' (any
                    // case, outer spaces ignored). It also needs exactly one description row of
                    // TABLE_TYPE 0 or 1, other than alias 'rep_atr', to remain after
                    // CorrectRGBtables. The flag is copied to each tab, and DrawAndFill disables
                    // the controls of such tabs.
                    if (code.Trim().ToLower() == "report_forms_tables")
                    {
                        DataRow[] drTabTable = dt.Select("(table_type=1 or table_type=0) and alias <> 'rep_atr'");
                        if (drTabTable.Length == 1)
                        {
                            m_IsTableOfFormTables = true;
                        }
                    }

                    // 65535 has all 16 low bits set, so the node with tag -1000, where the rights
                    // lookup is skipped, is always editable. Elsewhere bit value 2 of the returned
                    // mask grants edit: 6 allows editing, 5 does not.
                    int accessRights = 65535;
                    if (!Utils.IsStringsEqual(nodeTag, -1000)) // Если не корневой узел
                    {
                        accessRights = Utils.GetObjectAccessRights(code, link, out m_statusText);                                
                    }
                    m_IsCanEdit = ((accessRights & 2) != 0);
                    // The loop starts at 1 because Tables[0] is the tab description table. Each
                    // data table is renamed to its alias before it is saved or cached.
                    for (int i = 1; i < WEBGrid.Tables.Count; i++)
                    {
                        WEBGrid.Tables[i].TableName = dt.Rows[i - 1]["alias"].ToString().Trim();
                        WebTab tab = new WebTab();
                        tab.rn = rn;
                        tab.number = i;
                        tab.IsCanEdit = m_IsCanEdit;
                        tab.index = i - 1;
                        tab.codeDocument = code;
                        tab.linkSFDocument = link;
                        // Example: rn 'r', code 15, link 7, nodeTag 3 and the second data table
                        // give 'r_15_7_3_2', with the filtered copy under 'r_15_7_3_2_f'. The
                        // filter-settings name depends on the user, formCode and nodeTag, not on
                        // the tab.
                        tab.fileName = string.Format("{0}_{1}_{2}", rn, m_fileName, i);
                        tab.fileName_f = string.Format("{0}_f", tab.fileName);
                        tab.fileNameNastr = string.Format("filt_{0}_{1}_{2}", UserID.Current.Name, formCode, nodeTag);
                        tab.tip = Convert.ToInt32(dt.Rows[i - 1]["TABLE_TYPE"]);
                        tab.name = dt.Rows[i - 1]["TAB_NAME"].ToString().Trim();
                        tab.link = dt.Rows[i - 1]["LINK_TABLE"].ToString().Trim();
                        tab.alias = dt.Rows[i - 1]["ALIAS"].ToString().Trim();
                        tab.IsTableOfFormTables = m_IsTableOfFormTables;
                        tab.oldIndex = dt.Rows[i - 1]["OLD_INDEX_IN_START_DS"].ToString();
                        // TABLE_TYPE picks the tab kind. Any other type reaches continue, so its
                        // table is renamed but not saved, not cached and not added to m_Tabs.
                        switch (tab.tip)
                        {
                            case 0:
                            case 1: tab.type = WebTab.TYPE.GRID;
                                break;
                            case 2: tab.type = WebTab.TYPE.CONTROLS;
                                break;
                            case 3: tab.type = WebTab.TYPE.TREE;
                                m_idxTabTree = tab.index;
                                break;
                            default:
                                continue;
                        }
                        DocumentFiles.SaveDTtoFile(WEBGrid.Tables[i], tab.fileName);
                        HttpContext.Current.Cache.Insert(tab.fileName, WEBGrid.Tables[i]);
                        // The _f copy is the filtered view when the tab's filter is on, and the
                        // same table otherwise. Both copies go to the cache and to a file under
                        // the tab's two names.
                        if (tab.isFilterON)
                        {
                            using (DataTable dtF = Utils.FilterTables(WEBGrid.Tables[i], tab.FilterValue))
                            {
                                HttpContext.Current.Cache.Insert(tab.fileName_f, dtF);
                                DocumentFiles.SaveDTtoFile(dtF, tab.fileName_f);
                            }
                        }
                        else
                        {
                            HttpContext.Current.Cache.Insert(tab.fileName_f, WEBGrid.Tables[i]);
                            DocumentFiles.SaveDTtoFile(WEBGrid.Tables[i], tab.fileName_f);
                        }
                        Logger.INFO(string.Format("Определена закладка {0}::{1}::{2}", tab.name, tab.type, tab.fileName));
                        m_Tabs.Add(tab);
                    }
                    // The whole reshaped DataSet, with its renamed tables, is saved under
                    // m_fileName; the Values property reads it back.
                    DocumentFiles.SaveDStoFile(WEBGrid, m_fileName);
                }
                Logger.INFO(string.Format("Конец ReportCreate(code={0}, link={1}, nodeTag={2}, tip={3}, rn={4}, isHeader={5}, delEmptyRow={6})", code, link, nodeTag, tip, rn, isHeader, delEmptyRow));
            }
            catch (SqlException ex)
            {
                string err = string.Format("Ошибка ReportCreate() (sqlexception) \r\n {0}", ex.Message);
                Logger.ERROR(err);
                throw new Exception(err);
            }
            catch (Exception ex)
            {
                string err = string.Format("Ошибка ReportCreate() \r\n {0}", ex.Message);
                Logger.ERROR(err);
                throw new Exception(err);
            }
            return;
        }

        /// <summary>
        /// Reshapes the raw result in place. It records each description row's original 1-based
        /// position and gives every grid or tree table (types 0, 1, 3) an upd_cells_mask column and
        /// a link_close_code equal to its row number. A type-21 table with the same LINK_TABLE is
        /// merged into that table. Example: rows [grid L, type-21 L] with tables [desc, data L,
        /// extra L] end as rows [grid L] and tables [desc, data L with dop_ columns].
        /// </summary>
        static void CorrectRGBtables(DataSet ds)
        {
            // Корректирует считанные по умолчанию данные в виде таблиц
            try
            {
                Logger.DEBUG(string.Format("Начало корректировки данных CorrectRGBtables(...)"));
                DataTable dtTable = ds.Tables[0];
                // These values are written before any row is removed, so each tab keeps the
                // position its table had in the DOC_EDIT result. The script builders need that
                // position to find column types.
                dtTable.Columns.Add("OLD_INDEX_IN_START_DS", typeof(string));
                for (int i = 0; i < dtTable.Rows.Count; i++)
                {
                    dtTable.Rows[i]["OLD_INDEX_IN_START_DS"] = Convert.ToString(i + 1);
                }
                for (int i = 0; i < dtTable.Rows.Count; i++)
                {
                    DataRow dr = dtTable.Rows[i];
                    if (dr["TABLE_TYPE"].ToString() != "0"
                        && dr["TABLE_TYPE"].ToString() != "1"
                        && dr["TABLE_TYPE"].ToString() != "3")
                        continue;
                    // Row i of the description table describes data table i+1.
                    DataTable dtT = ds.Tables[i + 1];
                    dtT.Columns.Add("upd_cells_mask", typeof(string));
                    dtT.Columns.Add("link_close_code", typeof(int));
                    // Открыли на редактирование строки
                    for (int k = 0; k < dtT.Rows.Count; k++)
                    {
                        // Numbers rows 0..n-1 in their current order. SQLScriptsInsertForOneTable
                        // skips deletion rows whose value contains '-', and these numbers never
                        // do.
                        dtT.Rows[k]["link_close_code"] = k;
                    }

                    object link_table = dr["LINK_TABLE"];
                    // LINK_TABLE is placed inside quotes in the filter. Only the first matching
                    // type-21 row is used.
                    DataRow[] foundRows = dtTable.Select(string.Format("TABLE_TYPE = 21 AND LINK_TABLE = '{0}'", link_table));
                    if (foundRows.Length != 0)
                    {
                        // Добавлю в каждую строку данные из нужной таблицы с данными по методу логического ключа link_table
                        
                        int idxTableOfTable = dtTable.Rows.IndexOf(foundRows[0]);
                        int idx = dtTable.Rows.IndexOf(foundRows[0]) + 1;
                        DataTable dtTT = ds.Tables[idx];
                        // Each extra column becomes an int column named dop_ plus its lowercased
                        // name. Rows are paired by position: row j of the extra table fills row j
                        // of this table.
                        foreach (DataColumn dc in dtTT.Columns)
                        {
                            dtT.Columns.Add(string.Format("dop_{0}", dc.ColumnName.ToLower()), typeof(int));
                        }
                        for (int j = 0; j < dtTT.Rows.Count; j++)
                        {
                            DataRow drNew = dtT.Rows[j];
                            DataRow drOld = dtTT.Rows[j];
                            foreach (DataColumn dc in dtTT.Columns)
                            {
                                drNew[string.Format("dop_{0}", dc.ColumnName.ToLower())] = drOld[dc];
                            }
                        }
                        // Удалю строки управляющей таблицы
                        dtTable.Rows[idxTableOfTable].Delete();
                        // AcceptChanges removes the deleted row from Rows. Removing table idx next
                        // keeps every remaining description row k paired with data table k+1.
                        dtTable.AcceptChanges();
                        // Удалю таблицу данных управляющей таблицы
                        ds.Tables.RemoveAt(idx);
                    }
                }
                Logger.DEBUG(string.Format("Конец корректировки данных CorrectRGBtables(...)"));
            }
            catch (Exception ex)
            {
                string err = string.Format("Ошибка корректировки данных CorrectRGBtables(...) \r\n {0}", ex.Message);
                Logger.ERROR(err);
                throw new Exception(err);
            }
        }

        /// <summary>
        /// Only tab types 0, 1, 2, 3 and 11 get CREATE and INSERT scripts; the others yield empty
        /// collections.
        /// </summary>
        bool isTableForSave(  WebTab tab)
        {
            return (tab.tip == 0 || tab.tip == 1 || tab.tip == 2 || tab.tip == 3 || tab.tip==11);
        }

        // Формирует скрипты создания временных таблиц, соответствующих закладкам
        public Specialized.StringCollection SQLScriptsCreate
        {
            // Joins the CREATE scripts of all tabs in m_Tabs order. It uses WHOLEGRID mode, so
            // dop_ columns are declared.
            get
            {
                try
                {
                    Specialized.StringCollection sc = new Specialized.StringCollection();
                    for (int i = 0; i < m_Tabs.Count; i++)
                    {
                        Specialized.StringCollection sctab = SQLScriptsCreateForOneTable(i, INSERTSCRIPTSMODE.WHOLEGRID);
                        for (int j = 0; j < sctab.Count; j++)
                        {
                            sc.Add(sctab[j]);
                        }
                    }
                    return sc;
                }
                catch (Exception ex)
                {
                    string err = string.Format("Ошибка определения скриптов создания SQLScriptsCreate \r\n {0}", ex.Message);
                    Logger.ERROR(err);
                    throw new Exception(err);
                }
            }
        }

        // Формирует скрипты создания временной таблицы
        public Specialized.StringCollection SQLScriptsCreateForOneTable(int idxTab, INSERTSCRIPTSMODE mode)
        {
            try
            {
                // idxTab is a position in m_Tabs. Tabs not meant for saving, or with the name
                // 'ALIAS', give an empty collection. Otherwise one statement is produced, such as
                // CREATE TABLE #alias (row_id UNIQUEIDENTIFIER,  "c1" int,"c2" varchar(50)).
                Specialized.StringCollection sc = new Specialized.StringCollection();
                WebTab tab = m_Tabs[idxTab] as WebTab;
                if (!isTableForSave(tab))
                    return sc;
                if (tab.name == "ALIAS")
                    return sc;

                using (DataTable dtTab = Utils.TabData(tab))
                {
                    StringBuilder sb = new StringBuilder(string.Format("CREATE TABLE #{0} (row_id UNIQUEIDENTIFIER,  ", dtTab.TableName));
                    foreach (DataColumn dc in dtTab.Columns)
                    {
                        string cName = dc.ColumnName;
                        if (Utils.IsStringsEqual(cName, "link_close_code") || Utils.IsStringsEqual(cName,"row_id"))
                            continue;
                        // row_id is declared up front and link_close_code is never declared. In
                        // UPDDEL mode, columns whose name begins with lowercase 'dop_' are also
                        // left out.
                        if (mode == INSERTSCRIPTSMODE.WHOLEGRID || cName.IndexOf("dop_")!=0)
                        {
                            // The type text is copied as stored in m_columnTypes, under the key
                            // column name + '_' + the tab's original index, e.g. 'c1_2'.
                            object type = m_columnTypes[dc.ColumnName + "_" + tab.oldIndex];
                            sb.AppendFormat("\"{0}\" {1},", cName, type);
                        }
                    }
                    sc.Add(sb.ToString().TrimEnd(',') + ")");
                    return sc;
                }
            }
            catch (Exception ex)
            {
                string err = string.Format("Ошибка определения скриптов создания SQLScriptsCreate \r\n {0}", ex.Message);
                Logger.ERROR(err);
                throw new Exception(err);
            }
        }

        // Формирует скрипты вставки data в временные таблицы
        public Specialized.StringCollection SQLScriptsInsert
        {
            get
            {
                try
                {
                    Specialized.StringCollection sc = new Specialized.StringCollection();
                    // Joins the INSERT scripts of all tabs in UPDDEL mode. Grid rows therefore
                    // need an upd or del flag, and a missing flag column counts as set; dop_
                    // columns are dropped.
                    for (int i = 0; i < m_Tabs.Count; i++)
                    {
                        Specialized.StringCollection sctab = SQLScriptsInsertForOneTable(i, INSERTSCRIPTSMODE.UPDDEL);
                        for (int j = 0; j < sctab.Count; j++)
                        {
                            sc.Add(sctab[j]);
                        }
                    }
                    return sc;
                }
                catch (Exception ex)
                {
                    string err = string.Format("Ошибка определения скриптов вставки SQLScriptsInsert \r\n {0}", ex.Message);
                    Logger.ERROR(err);
                    throw new Exception(err);
                }
            }
        }

        /// <summary>
        /// UPDDEL writes only flagged grid rows and leaves out dop_ columns. WHOLEGRID writes every
        /// row with all columns.
        /// </summary>
        public enum INSERTSCRIPTSMODE { UPDDEL = 0, WHOLEGRID = 1 };

        // Формирует скрипты вставки data в временную таблицу
        public Specialized.StringCollection SQLScriptsInsertForOneTable(int idxTab, INSERTSCRIPTSMODE mode)
        {
            try
            {
                // Produces one INSERT per kept row, with columns and values in table column order,
                // skipping row_id and link_close_code.
                Specialized.StringCollection sc = new Specialized.StringCollection();
                WebTab tab = m_Tabs[idxTab] as WebTab;
                if (!isTableForSave(tab))
                    return sc;
                if (tab.name == "ALIAS")
                    return sc;
                using (DataTable dtTab = Utils.TabData(tab))
                {
                    StringBuilder sbColName = new StringBuilder("");
                    StringBuilder sbData = new StringBuilder("");
                    // Выполнил заполнение таблиц данными.
                    foreach (DataRow drData in dtTab.Rows)
                    {
                        if (tab.type == WebTab.TYPE.GRID)
                        {
                            // del and upd count as set when their column is absent or holds 1, so
                            // a grid table without these columns sends every row. WHOLEGRID mode
                            // forces upd on.
                            bool del = (dtTab.Columns.Contains("del") && !Utils.IsStringsEqual(drData["del"], 1)) ? false : true;
                            bool upd = (dtTab.Columns.Contains("upd") && !Utils.IsStringsEqual(drData["upd"], 1)) ? false : true;
                            upd = (mode==INSERTSCRIPTSMODE.WHOLEGRID) ? true : upd;
                            if (!upd && !del)
                                continue; // Если строка не добавлялась или не удалялась, то не вставляем ее в temp таблицы
                            // Rows flagged for deletion whose LINK_CLOSE_CODE contains '-' are
                            // skipped.
                            if (del && drData["LINK_CLOSE_CODE"].ToString().IndexOf("-") != -1)
                                continue; // запрещаем удаление не отображаемых строк
                        }

                        // Both builders are cleared for each row, so each INSERT holds only its
                        // own row.
                        sbColName.Remove(0, sbColName.Length);
                        sbData.Remove(0, sbData.Length);
                        
                        foreach (DataColumn dcData in dtTab.Columns)
                        {// Заполнил строку данных для вставки в DataSet
                            string cNameData = dcData.ColumnName.ToLower();
                            if (Utils.IsStringsEqual(cNameData, "link_close_code") || Utils.IsStringsEqual(cNameData, "row_id"))
                                continue;
                            if (mode == INSERTSCRIPTSMODE.WHOLEGRID || cNameData.ToUpper().IndexOf("DOP_") != 0)
                            {
                                sbColName.AppendFormat("\"{0}\",", dcData.ColumnName);
                                Type t = dcData.DataType;
                                // Trailing spaces are trimmed here. Leading spaces stay unless the
                                // value is later cut to a varchar length.
                                string value = drData[cNameData].ToString().TrimEnd(' ');

                                // Booleans become 0 or 1: 'False' in any case gives 0, and any
                                // other non-empty text gives 1. An empty value stays empty and
                                // later becomes null.
                                if (t == typeof(bool))
                                {
                                    value = (Utils.IsStringEmpty(drData[cNameData]))
                                    ? value : drData[cNameData].ToString().Trim();
                                    value = (value == "") ? value : (Utils.IsStringsEqual(value, "false")) ? "0" : "1";
                                }
                                // Dates become CONVERT(DATETIME, 'd.m.yyyy', 104), where style 104
                                // is SQL Server's dd.mm.yyyy. Years before 1900 are raised to
                                // 1900, so year 1850 is sent as 1900 with the same day and month.
                                if (t == typeof(DateTime))
                                {
                                    if (value != "")
                                    {
                                        DateTime dtDT = Convert.ToDateTime(drData[cNameData]);
                                        string yTime = dtDT.Year.ToString();
                                        string mTime = dtDT.Month.ToString();
                                        string dTime = dtDT.Day.ToString();
                                        yTime = (Convert.ToInt16(yTime) < 1900) ? "1900" : yTime;
                                        value = "CONVERT(DATETIME, '" + dTime + "." + mTime + "." + yTime + "', 104)";
                                    }
                                }
                                // Empty values become the bare SQL null.
                                value = (value == "") ? "null" : value;
                                // Проверим длину строки
                                string atrType = m_columnTypes[Convert.ToString(cNameData + "_" + tab.oldIndex)].ToString().ToLower();
                                if (atrType.StartsWith("varchar(") && value!="null")
                                {
                                    string numChars = atrType.Replace("varchar(", "").Replace(")", "");
                                    if (Utils.IsNumber(numChars))
                                    {
                                        int num = int.Parse(numChars);
                                        if (num < value.Trim().Length)
                                        {
                                            value = value.Trim().Substring(0, num);
                                        }
                                    }
                                }

                                // Замена ' на ''
                                value = (t != typeof(DateTime)) ? value.Replace("'", "''") : value;
                                // Quotes were doubled in the previous step for every type except
                                // DateTime, so the CONVERT literal keeps its own quotes. Strings,
                                // decimals and DBNull-typed columns are wrapped in quotes.
                                // Decimal, double and float turn a comma into a dot: decimal 12,5
                                // becomes '12.5' and double 12,5 becomes 12.5.
                                value = (t == typeof(DBNull)) ? "'" + value + "'" : value;
                                value = (t == typeof(string)) ? "'" + value + "'" : value;
                                value = (t == typeof(decimal)) ? "'" + value + "'" : value;
                                value = (t == typeof(decimal)) ? value.Replace(',', '.') : value;
                                value = (t == typeof(double) || t == typeof(float)) ? value.Replace(',', '.') : value;
                                // Any value that contains the text null loses all its quotes. A
                                // bare null stays null, a string holding exactly 'null' becomes
                                // the SQL null, and any other string is quoted again.
                                if (value.IndexOf("null") != -1)
                                {
                                    value = value.Replace("'", "");
                                    value = (t == typeof(string) && value != "null") ? "'" + value + "'" : value;
                                }
                                sbData.AppendFormat("{0},", value);
                            }
                        }
                        // Example result: INSERT INTO #alias ("c1","c2") values ('x',null).
                        string queryInsert = "INSERT INTO #{0} ({1}) values ({2})";
                        queryInsert = string.Format(queryInsert, dtTab.TableName, sbColName.ToString().TrimEnd(','), sbData.ToString().TrimEnd(','));
                        sc.Add(queryInsert);
                    }
                    return sc;
                }
            }
            catch (Exception ex)
            {
                string err = string.Format("Ошибка определения скриптов вставки SQLScriptsInsert \r\n {0}", ex.Message);
                Logger.ERROR(err);
                throw new Exception(err);
            }
        }

        // Характеристики для перечисления закладки в зависимости от типа документа
        public enum TIP { EDIT = 0, PRINT = 1 };
    }
}
