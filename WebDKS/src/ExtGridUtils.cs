/*
 * Builds the Ext.JS grid configuration and data page for a tab. GetGridSettings assembles an
 * ExtGridSettings from the tab and the user's preferences and calls GetColModel. GetColModel
 * creates one ExtColumn per DataTable column and fills captions, locking, visibility, renderers
 * and editors from the tab's document list. GetJsonDataPage then turns one page of that DataTable
 * into a single-quoted JSON-like string, reading cells by position, so the column model must keep
 * the DataTable's column order. GetTestColModel and GetTestDataTable produce a matching 23-column
 * test model and table, with the table cached in a file.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web.UI;
using System.Text;

namespace WebDKS
{
    public class ExtGridUtils
    {
        //--- Имя файла, в который сохраняется таблица данных
        private const string TEST_TABLE_FILE_NAME = "TestTable";

        /// <summary>
        /// Этот метод вот для чего - в страницу грида Ext.JS нужно посылать данные в виде JSON-строки.
        /// Тут идет преобразование DataTable -> JSON-Строка. Делается это вручную потому что Ext.JS
        /// по непнонятным пока причинам на любой объект-кандидат на сериализацию в JSON отвечает ошибкой.
        /// </summary>
        /// <param name="stStart"></param>
        /// <param name="stLimit"></param>
        /// <param name="dt"></param>
        /// <param name="colModel"></param>
        /// <returns></returns>
        public static string GetJsonDataPage(string stStart, string stLimit, DataTable dt, List<ExtColumn> colModel)
        {
            //--- Общее количество выбранных записей
            int nAll = dt.Rows.Count;
            
            //--- Записей на страницу
            int nLimit;
            // A non-numeric limit or start yields the literal "ERROR" instead of a JSON string.
            if (!Int32.TryParse(stLimit, out nLimit)) return "ERROR";
            
            //--- Смещение от начала
            int nFrom;
            if (!Int32.TryParse(stStart, out nFrom)) return "ERROR";

            //--- Количество записей на страницу с учетом смещения и максимальной длины
            int nCount = (nAll >= nLimit) ? nLimit : nAll;
            // The page is clipped at the end of the table. With 45 rows, limit 20 and start 40:
            // nCount is first 20, then 40+20 > 45, so nCount becomes 5 and rows 40..44 are sent. A
            // start at or beyond the row count makes nCount zero or negative, so the loop below
            // emits no rows.
            if (nFrom + nCount > nAll) nCount = nAll - nFrom;

            // The output has the form {'total': N, 'rows':[ {...}, {...} ] }. The total is the
            // full row count, not the page size, so the grid can size its pager.
            StringBuilder stResult = new StringBuilder("{");
            stResult.Append("'total': " + nAll + ",");
            stResult.Append(" 'rows':[ ");

            for (int recNo = 0; recNo < nCount; recNo++)
            {
                stResult.Append("{");
                for (int colNo = 0; colNo < colModel.Count; colNo++)
                {
                    // Keys come from the column model's id, but values are read by column position
                    // (colNo), so the two lists must line up.
                    string field = colModel[colNo].id;
                    stResult.Append(SurrondWithQuote(field) + ":");

                    string data = dt.Rows[recNo + nFrom][colNo].ToString();
                    // Each cell becomes a single-quoted string. Apostrophes are turned into double
                    // quotes and line breaks are dropped, so a value like O'Neil is sent as
                    // O"Neil.
                    data = data.Replace("'", "\"");
                    data = data.Replace("\r", "");
                    data = data.Replace("\n", "");
                    data = SurrondWithQuote(data);
                    stResult.Append(data);

                    if (colNo < colModel.Count - 1) stResult.Append(",");
                }
                // The comma is left out after the last row, so an empty page gives 'rows':[  ].
                stResult.Append((recNo == nCount-1) ? " }" : " },");
            }
            stResult.Append(" ]");

            stResult.Append(" }");
            return stResult.ToString();
        }

        /// <summary>
        /// Quoting is plain concatenation with no escaping; callers strip or replace apostrophes
        /// first.
        /// </summary>
        public static string SurrondWithQuote(string data)
        {
            return "'" + data + "'";
        }

        public static string SurrondWithQuote(int data)
        {
            return "'" + data + "'";
        }

        //--- Construct ColModel from WebTab
        public static List<ExtColumn> GetColModel(WebTab tab, DataTable data, Control container)
        {
            List<ExtColumn> colModel = new List<ExtColumn>();
            DocumentList dl = tab.documentList;

            //--- Converts all DataTable Columns to ExtColumns
            foreach (DataColumn dc in data.Columns)
            {
                colModel.Add(new ExtColumn { dataIndex = dc.ColumnName.ToLower(), id = dc.ColumnName.ToLower() });
            }

			// Locking of leading columns is turned off from the start only for the tab whose alias
			// compares equal to "rep_atr". For other tabs, it stays on until the first data column
			// appears.
			bool isCountATR = Utils.IsStringsEqual(tab.alias, "rep_atr");

			//--- Fill Ext.JS-specific stuff
			foreach (ExtColumn ec in colModel)
            {
                string align = "left";
                string field_name = ec.dataIndex;
                ec.header = dl.ColumnCaption(ec.dataIndex);

                // A fixed value of 1 in the document list locks the column. The block below can
                // add more locked columns but never unlocks one.
                ec.locked = dl.ColumnFixedValue(field_name) == 1;

				//--- Поля до первого столбца данных (col...) пометим фиксированными.
				if (field_name.StartsWith("col") == true)
					isCountATR = true;
				// Once a column whose name starts with "col" is seen, isCountATR stays true for
				// every later column. With columns link, name, col1, col2, only link and name are
				// force-locked.
				if (isCountATR == false) ec.locked = true;


                // Only bit 0 of the visibility flags is tested: a value of 2 hides the column, a
                // value of 3 shows it.
                ec.hidden = ((dl.ColumnVisible(ec.dataIndex) & 1) == 0);

                if (dl.IsEditable(field_name) == false)
                {
                    //--- Not editable
                    ec.editable = false;
                    // The comparison ignores case. Read-only columns get the grey renderer, except
                    // those whose ASP type is CustomImage, which keep no renderer.
                    if (String.Compare(dl.ColumnAspType(field_name), "CustomImage", true) != 0)
                        ec.renderer = "gainsboro_colorer";
                }
                else
                {
                    //--- Editable
                    ec.editable = true;
                    // Length and value type are sent only for editable columns; read-only columns
                    // keep 0.
                    ec.valLen = dl.ColumnValLen(ec.dataIndex);
                    ec.valType = dl.ColumnValType(ec.dataIndex);

                    String dict = dl.Dictionary(field_name);
                    // A dictionary takes priority over the value type. A DOUBLE column that has a
                    // dictionary still gets the dictionary editor, centred.
                    if (!Utils.IsStringEmpty(dict))
                    {
                        //--- With dictionary
                        ec.renderer = "dict_colorer";
                        ec.editor = "dictEditor";
                        align = "center";
                    }
                    else if (dl.ColumnValType(field_name) == (int)EnumColumnsType.DOUBLE)
                    {
                        //--- Numeric
                        ec.renderer = "dop_colorer";
                        // Numeric columns are right-aligned. An editable column whose type is
                        // neither DOUBLE nor STRING and has no dictionary gets no renderer or
                        // editor and stays left-aligned.
                        ec.editor = "floatEditor";
                        align = "right";
                    }
                    else if (dl.ColumnValType(field_name) == (int)EnumColumnsType.STRING)
                    {
                        //--- Text
                        ec.renderer = "text_colorer";
                        // The multi-line text editor is attached only when the user's edit-report
                        // row height is something other than 20. At 20, text columns get a
                        // renderer but no editor.
                        if (UserID.RowHeightInEditReport() != 20) ec.editor = "textAreaEditor";
                        align = "left";
                    }
                }

                ec.inputMask = dl.InputMask(field_name);
                ec.dictOneRow = dl.DictionaryOneRow(field_name);

				if (ec.hidden == false)
				{
					// Visible columns show their order number in bold above the caption. An order
					// of "0" shows an empty number line, and hidden columns keep the plain
					// caption.
					string col_num = dl.GetColumnOrder(field_name);
					col_num = col_num == "0" ? "" : col_num;
					ec.header = "<span style='display:block'>" + "<span style='FONT-SIZE: 12px; FONT-FAMILY: Verdana'><b>" + col_num + "</b></span><br>" + ec.header + "</span>";
				}
					
				// Set last because the editable branches above may change the alignment.
				ec.align = align;
            }

            return colModel;
        }


        /// <summary>
        /// The container argument is only passed on to GetColModel.
        /// </summary>
        public static ExtGridSettings GetGridSettings(WebTab tab, DataTable data, Control container)
        { 
            //--- Create ExtGridSettings from Tab
            ExtGridSettings settings = new ExtGridSettings {
                PageSize = UserID.DocsInEditReport(),
                Height = 600,
                Title = tab.name,
                ColModel = GetColModel(tab, data, container),
                StateID = tab.fileNameNastr.Replace(" ", "") + "_" + tab.index,
                TabIdx = tab.index,
                RowNumberer = UserID.NumberingRows,
                GridSettings = tab.GridSettings
            };

            // StateID example: a settings file name "a b" on tab 3 gives "ab_3".
            return settings;
        }

        //--- Returns dummy ColModel for testing purposes
        public static List<ExtColumn> GetTestColModel()
        {

            //--- Test grid's production
            List<ExtColumn> colModel = new List<ExtColumn>();
            colModel.Clear();
            // The three hidden, locked link columns come first, then COL1..COL20, giving 23
            // columns. This is the same order GetTestDataTable builds, so GetJsonDataPage can pair
            // them by position.
            colModel.Add(new ExtColumn { id = "LINK_SAVED_ROW", dataIndex = "LINK_SAVED_ROW", hidden = true, locked = true });
            colModel.Add(new ExtColumn { id = "LINK_DICTION_ROW", dataIndex = "LINK_DICTION_ROW", hidden = true, locked = true });
            colModel.Add(new ExtColumn { id = "TABLE_INDEX", dataIndex = "TABLE_INDEX", hidden = true, locked = true });
            for (int i = 1; i <= 20; i++)
            {
                colModel.Add(new ExtColumn { id = "COL" + i, header = "COL" + i,
                    width = 75, renderer="", dataIndex = "COL" + i, editable = true });
            }
            return colModel;
        }

        //--- Returns dummy DataTable ready to send data to ExtGrid
        public static System.Data.DataTable GetTestDataTable()
        {
            DataTable data = null;

            // Any exception while loading is ignored and handled like a missing file, so the table
            // is rebuilt.
            try
            {
                //--- Trying to load it from file
                data = DocumentFiles.LoadDTfromFile(TEST_TABLE_FILE_NAME);
            }
            catch (Exception) { }

            // A fresh table is built only when loading gave nothing. It is then saved under the
            // same name, so later calls reuse the saved rows.
            if (data == null)
            {
                //--- Else creatring new
                data = new DataTable();
                data.Columns.Add(new DataColumn("LINK_SAVED_ROW", typeof(string)));
                data.Columns.Add(new DataColumn("LINK_DICTION_ROW", typeof(string)));
                data.Columns.Add(new DataColumn("TABLE_INDEX", typeof(string)));
                for (int i = 1; i <= 20; i++)
                {
                    data.Columns.Add(new DataColumn("COL" + i, typeof(string)));
                }

                // Builds 100 rows. The three link columns hold the row number, and COL1 holds the
                // text "Текстовое поле" plus the row number.
                for (int i = 0; i < 100; i++)
                {
                    DataRow dr = data.NewRow();
                    dr[0] = i; dr[1] = i; dr[2] = i;
                    dr[3] = "Текстовое поле " + i;
                    // The index j runs from 4 to 22, which fills COL2..COL20 with i*j. For
                    // example, row 5 gets "20" in COL2 and "110" in COL20.
                    for (int j = 4; j < 3 + 20; j++)
                    {
                        dr[j] = (i * j).ToString();
                    }
                    data.Rows.Add(dr);
                }

                DocumentFiles.SaveDTtoFile(data, TEST_TABLE_FILE_NAME);
            }
            return data;
        }

    }
}
