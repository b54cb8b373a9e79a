/*
 * Builds the server-side markup for one tab of an edit report. The result is either an
 * UltraWebGrid with its toolbar, paging controls and per-column editors, or, for a few document
 * codes with ExtGridEnabled set, only the hidden fields an external client grid reads. Draw is the
 * entry point: it loads the tab data once and passes it to the drawing helpers, which add controls
 * and hidden fields to the given container under IDs suffixed with the tab index. The grid events
 * run later: InitializeDataSource, InitializeLayout and InitializeRow recover the tab from the
 * grid ID through CurrentTab and the WSCache document. InitializeLayout also binds columns to the
 * editor controls that DrawHiddenControls placed beside the grid.
 */
using System;
using System.Data;
using System.Collections;
using System.Globalization;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

using System.Drawing;
using System.Data.SqlClient;
using Infragistics.WebUI.WebDataInput;
using Infragistics.WebUI.UltraWebGrid;
using WebDKS;
using Microsoft.ApplicationBlocks.Data;

namespace WebDKS
{
    /// <summary>
    /// Holds no instance state; all behaviour is in static methods, and the event handlers are
    /// static so one set of handlers serves every grid this class builds.
    /// </summary>
    public class WebGridTab
    {
        /// <summary>
        /// Every member is static, so an instance has no state of its own.
        /// </summary>
        public WebGridTab()
        {
      
        }
        /// <summary>
        /// On the classic path the toolbar goes into the container before the grid, and the editors
        /// from DrawHiddenControls go after it, so all of them share the grid's parent, which is
        /// where InitializeLayout looks the editors up. The external-grid path returns early and
        /// never creates an UltraWebGrid, so none of the grid event handlers run for such a tab.
        /// </summary>
        public static void Draw(WebTab tab, System.Web.UI.Control container)
        {
            // The table is disposed when Draw returns, so the helpers may read it only during this
            // call.
            using (DataTable data = (DataTable)Utils.TabData_f(tab))
            {
                if (tab.ExtGridEnabled)
                {
                    // Only these five document codes switch to the external grid; ExtGridEnabled
                    // alone is not enough, and any other code falls through to the classic grid.
                    if (Utils.IsStringsEqual(tab.codeDocument, "REPORT_FORMS_TABLES") ||
                        Utils.IsStringsEqual(tab.codeDocument, "FORM14_EDIT") ||
                        Utils.IsStringsEqual(tab.codeDocument, "REPORT_TEXT") ||
                        Utils.IsStringsEqual(tab.codeDocument, "REPORT_FORMS_TABLE_MONIT") ||
                        Utils.IsStringsEqual(tab.codeDocument, "FORMRRO_EDIT"))
                    {
                        InitExtGrid(tab, data, container);
                        DrawHiddenControls(tab, data, container);
                        return;
                    }
                }
                // Toolbar first, then the grid, so the grid renders below the buttons and paging
                // controls.
                DrawAdditionalControls(tab, data, container);
                DrawGrid(tab, data, container);
                // Only the autofill form gets an extra checkbox after the grid, preset from an
                // option stored in the database.
                if (Utils.IsStringsEqual(tab.codeDocument, "RA_AUTOFILL_FORM"))
                {
                    bool AutoFIll_Is_On = false;
                    //столбец Итого после авто-заполнения
                    using (SqlConnection con = SQLCommon.NewSqlConnection())
                    {
                        // The stored procedure returns the option through an output parameter that
                        // the batch selects back, so ExecuteScalar yields it as the single value;
                        // it is turned into a string with the invariant culture before parsing.
                        string res = SQLCommon.ExecuteScalar(con, @"DECLARE @iVal INT EXEC RN_GET_R_OPTION 'ITOG_AFTER_AUTOFILL', 0, @iVal OUTPUT SELECT @iVal").ToString(System.Globalization.CultureInfo.InvariantCulture);
                        int i;
                        // A result that is not an integer, or is zero or negative, leaves the box
                        // unchecked; for example 1 checks it and 0 does not.
                        if (Int32.TryParse(res, out i))
                            if (i > 0)
                                AutoFIll_Is_On = true;
                    }
                    // The fixed ID lets client script read the checkbox; unlike the other controls
                    // it carries no tab index.
                    CheckBox ctr = new CheckBox()
                    {
                        Text = "Рассчитать итоги",
                        ID = "cbxCalcTotalsAutofill",
                        Checked = AutoFIll_Is_On
                    };
                    ctr.Style["font-size"] = "12px";
                    ctr.Style["FONT-FAMILY"] = "Medium";
                    container.Controls.Add(ctr);
                }
                // Hidden fields and editors come last, after the grid and the optional checkbox.
                DrawHiddenControls(tab, data, container);
            }
        }

        /// <summary>
        /// Создаем видимые контролы
        /// </summary>
        /// <param name="tab">Переменная типа WebTab</param>
        /// <param name="data">Данные во вкладке</param>
        /// <param name="container">Контейнер</param>
        public static void DrawHiddenControls(WebTab tab, DataTable data, System.Web.UI.Control container)
        {
            // Collects dictionary column names, each wrapped in commas, so two names give
            // ",code,,name," and every name appears as ",name,".
            string alls = string.Empty;
            DocumentList docList = tab.documentList;
            foreach (DataColumn col in data.Columns)
            {
                #region hidden fields

                // Column names are lowercased here and in InitializeLayout, so IDs built from them
                // match the lowercased grid column keys.
                string curCol = col.ColumnName.ToLower();
                string curColumnDictionary = docList.Dictionary(curCol).ToLower();

                // One field per column, value "1" when DocumentList marks the column editable and
                // "0" otherwise, for example idEditable_0_col1.
                string id = string.Format("idEditable_{0}_{1}", tab.index, curCol);
                Utils.CreateHiddenField(id, (docList.IsEditable(curCol) ? "1" : "0"), container.Controls);

                #endregion

                #region dicts

                // A non-empty dictionary takes priority over the decimal case, so a column with
                // both gets a dictionary editor and no numeric one.
                if (!Utils.IsStringEmpty(curColumnDictionary))
                {
                    string preID = string.Format("dict_{0}_{1}", tab.index, curCol).ToLower();
                    // Image columns keep their value-to-image mapping in the dictionary string
                    // itself, so only that string is passed on and no editor is created.
                    if (Utils.IsStringsEqual(docList.ColumnAspType(curCol), "CustomImage"))
                    {
                        // данные о values and keys располагаются не в docList, а в 
                        // таблице AccNotn, т.е. в метаданных пользователя.
                        // чтобы не лезть в clientside метод добавлю id для HiddenField с хранением этих значений
                        string dictionaryImagesInfo = docList.Dictionary(curCol).ToLower();
                        Utils.CreateHiddenField(string.Format("{0}_imagesinfo", preID), dictionaryImagesInfo, container.Controls);
                    }
                    else
                    {
                        // The info string joins column, dictionary, table list and column list
                        // with dots and appends the extra where clause only when it is present,
                        // for example col1, dict, t and id with no where clause give
                        // "col1.dict.t.id".
                        string dictionaryTable = docList.DictionaryFieldsList(curCol).ToLower();
                        string dictionaryColumn = docList.DictionaryColumnsList(curCol).ToLower();
                        string dictionaryAddWhere = docList.DictionaryAddWhere(curCol).ToLower();
                        // Table.Id_column.Id_field,Addwhere
                        string dictionaryInfo = string.Format("{0}.{1}.{2}.{3}", curCol, curColumnDictionary, dictionaryTable, dictionaryColumn);
                        if (string.IsNullOrEmpty(dictionaryAddWhere) == false)
                            dictionaryInfo += "." + dictionaryAddWhere;
                        Utils.CreateHiddenField(string.Format("{0}_dictinfo", preID), dictionaryInfo, container.Controls);
                        alls += string.Format(",{0},", dictionaryColumn);
                        // The editor is hidden and keeps no view state; InitializeLayout assigns
                        // its ID as the EditorControlID of the matching grid column, so the ID
                        // format dict_{tab}_{col} must stay in step with that method. Its KeyDown
                        // handler is the same client function the grid uses for key presses.
                        WebTextEdit wte = new WebTextEdit();
                        wte.EnableViewState = false;
                        wte.Visible = false;
                        wte.ID = preID;
                        wte.ClientSideEvents.KeyDown = "CallDictionaryOnEnterGrid";
                        wte.Font.Size = FontUnit.Point(8);
                        wte.Font.Name = "Verdana";
                        container.Controls.Add(wte);
                    }
                }
                else if (docList.IsEditable(curCol) && (docList.ColumnValType(curCol) == DocumentList.FieldValType.dpDecimal))
                {
                    WebNumericEdit wse = new WebNumericEdit();
                    wse.ID = string.Format("wne_{0}_{1}", tab.index, curCol);
                    wse.ImageDirectory = "KS_Images/IG/";
                    wse.JavaScriptFileName = "KS_Scripts/IG/ig_edit.js";
                    wse.JavaScriptFileNameCommon = "KS_Scripts/IG/ig_shared.js";
                    wse.BorderStyle = BorderStyle.None;
                    wse.SpinButtons.Display = ButtonDisplay.None;
                    // Zero width and height keep the editor from taking space on its own; it is
                    // used only as a grid cell editor.
                    wse.Width = new Unit(0);
                    wse.Height = new Unit(0);
                    wse.BrowserTarget = BrowserTarget.Auto;
                    wse.DataMode = NumericDataMode.Double;
                    wse.MinDecimalPlaces = MinDecimalPlaces.One;
                    wse.Nullable = false;

                    wse.Font.Size = FontUnit.Point(8);
                    wse.Font.Name = "Verdana";
                    // A ColumnValLen of -1 keeps the editor's default number format; any other
                    // value sets the decimal digits, for example 2 renders 1234.5 as "1 234,50"
                    // with a comma separator and space grouping.
                    if (docList.ColumnValLen(curCol) != -1)
                    {
                        int nondp = docList.ColumnValLen(curCol);

                        NumberFormatInfo nfi = new NumberFormatInfo();
                        nfi.NumberDecimalDigits = nondp;
                        nfi.NumberDecimalSeparator = ",";
                        nfi.NumberGroupSeparator = " ";
                        wse.NumberFormat = nfi;
                    }

                    wse.ClientSideEvents.KeyDown = "WebNumericEdit_KeyDownEventHandler";
                    container.Controls.Add(wse);
                }
                #endregion
            }
            #region hidden fields

            // Written once per tab after the loop, even when no column has a dictionary, so the
            // field always exists.
            string idAllDicts = string.Format("alldcols_{0}", tab.index);
            Utils.CreateHiddenField(idAllDicts, alls, container.Controls);

            #endregion
        }

        /// <summary>
        /// Создаем таблицу с данными
        /// </summary>
        /// <param name="tab">Переменная типа WebTab</param>
        /// <param name="data">Данные во вкладке</param>
        /// <param name="container">Контейнер</param>
        public static void DrawGrid(WebTab tab, DataTable data, System.Web.UI.Control container)
        {
            // compose grid Id: grid_tabindex_formid
            UltraWebGrid uwg = new UltraWebGrid(string.Format("grid_{0}_{1}", tab.index, tab.rn));
            // The grid ID is grid_{tab index}_{rn}, and CurrentTab splits it on '_' to find the
            // tab again, so both parts must stay in this order and contain no further underscores.
            uwg.Height = Unit.Percentage(92);
            uwg.Width = Unit.Percentage(99);
            uwg.BorderStyle = BorderStyle.Solid;
            uwg.BorderWidth = new Unit(1);
            uwg.Browser = BrowserLevel.Xml;
            uwg.DisplayLayout.BorderCollapseDefault = BorderCollapse.Collapse;
            uwg.DisplayLayout.CellClickActionDefault = CellClickAction.EditAndSelectText;
            uwg.DisplayLayout.GridLinesDefault = UltraGridLines.Both;
            uwg.DisplayLayout.TableLayout = TableLayout.Fixed;
            uwg.DisplayLayout.AllowColSizingDefault = AllowSizing.Fixed;
            uwg.DisplayLayout.AllowColumnMovingDefault = AllowColumnMoving.OnClient;
            uwg.DisplayLayout.EditCellStyleDefault.BorderStyle = BorderStyle.None;
            uwg.DisplayLayout.EditCellStyleDefault.BorderWidth = Unit.Pixel(0);
            uwg.DisplayLayout.FooterStyleDefault.BackColor = Color.LightGray;
            uwg.DisplayLayout.FooterStyleDefault.BorderDetails.ColorLeft = Color.White;
            uwg.DisplayLayout.FooterStyleDefault.BorderDetails.ColorTop = Color.White;
            uwg.DisplayLayout.FooterStyleDefault.BorderDetails.WidthLeft = Unit.Pixel(1);
            uwg.DisplayLayout.FooterStyleDefault.BorderDetails.WidthTop = Unit.Pixel(1);
            uwg.DisplayLayout.FooterStyleDefault.BorderStyle = BorderStyle.Solid;
            uwg.DisplayLayout.FooterStyleDefault.BorderWidth = Unit.Pixel(1);
            // The wide right header border uses the same color value as the header background.
            uwg.DisplayLayout.HeaderStyleDefault.BackColor = Color.FromArgb(7829143);
            uwg.DisplayLayout.HeaderStyleDefault.BorderDetails.ColorLeft = Color.White;
            uwg.DisplayLayout.HeaderStyleDefault.BorderDetails.ColorTop = Color.White;
            uwg.DisplayLayout.HeaderStyleDefault.BorderDetails.WidthLeft = Unit.Pixel(1);
            uwg.DisplayLayout.HeaderStyleDefault.BorderDetails.WidthRight = Unit.Pixel(10);
            uwg.DisplayLayout.HeaderStyleDefault.BorderDetails.ColorRight = Color.FromArgb(7829143);
            uwg.DisplayLayout.HeaderStyleDefault.BorderDetails.WidthTop = Unit.Pixel(1);
            uwg.DisplayLayout.HeaderStyleDefault.BorderStyle = BorderStyle.Solid;
            uwg.DisplayLayout.HeaderStyleDefault.Wrap = true;
            // The tall header holds the two-row HTML header that InitializeLayout writes into each
            // visible column.
            uwg.DisplayLayout.HeaderStyleDefault.Height = new Unit(95);
            uwg.DisplayLayout.UseFixedHeaders = true;
            // Row height and, further down, row numbering come from the current user's settings.
            uwg.DisplayLayout.RowHeightDefault = Unit.Pixel(UserID.RowHeightInEditReport());
            uwg.DisplayLayout.RowSizingDefault = AllowSizing.Fixed;
            uwg.DisplayLayout.RowStyleDefault.BorderColor = Color.Gray;
            uwg.DisplayLayout.RowStyleDefault.BorderDetails.WidthLeft = Unit.Pixel(0);
            uwg.DisplayLayout.RowStyleDefault.BorderDetails.WidthTop = Unit.Pixel(0);
            uwg.DisplayLayout.RowStyleDefault.BorderStyle = BorderStyle.Solid;
            uwg.DisplayLayout.RowStyleDefault.BorderWidth = Unit.Pixel(1);
            uwg.DisplayLayout.RowStyleDefault.Padding.Left = Unit.Pixel(3);
            uwg.DisplayLayout.RowStyleDefault.Font.Size = FontUnit.XSmall;
            uwg.ImageUrls.BlankImage = "ig_tblBlank.gif";
            uwg.ImageUrls.CollapseImage = "ig_tblMinus.gif";
            uwg.ImageUrls.CurrentEditRowImage = "ig_tblTriEdit.gif";
            uwg.ImageUrls.CurrentRowImage = "ig_tblTri.gif";
            uwg.ImageUrls.ExpandImage = "ig_tblPlus.gif";
            uwg.ImageUrls.FixedHeaderOffImage = "ig_tblFixedOff.gif";
            uwg.ImageUrls.FixedHeaderOnImage = "ig_tblFixedOn.gif";
            uwg.ImageUrls.GridCornerImage = "ig_tblBlank.gif";
            uwg.ImageUrls.GroupByImage = "ig_tblGroupBy.gif";
            uwg.ImageUrls.GroupDownArrow = "ig_tblPimgDn.gif";
            uwg.ImageUrls.GroupUpArrow = "ig_tblPimgUp.gif";
            uwg.ImageUrls.NewRowImage = "ig_tblNewrow.gif";
            uwg.ImageUrls.RowLabelBlankImage = "ig_tblBlank.gif";
            uwg.ImageUrls.SortAscending = "ig_tblSortAsc.gif";
            uwg.ImageUrls.SortDescending = "ig_tblSortDesc.gif";
            uwg.ImageUrls.UnGroupByImage = "ig_tblUnGroupBy.gif";
            // The image file names above are resolved against this directory.
            uwg.ImageUrls.ImageDirectory = "KS_Images/IG/";

            // Script paths point into KS_Scripts/IG, the same folder the numeric editors load
            // their scripts from.
            uwg.JavaScriptFileName = "KS_Scripts/IG/ig_WebGrid.js";
            uwg.JavaScriptFileNameCommon = "KS_Scripts/IG/ig_shared.js";

            uwg.DisplayLayout.LoadOnDemand = LoadOnDemand.NotSet; //из-за выбора диапозоном страниц
            // Add, delete and update are allowed for the whole grid; per-column and per-cell
            // limits are applied later in InitializeLayout and InitializeRow.
            uwg.DisplayLayout.AllowDeleteDefault = AllowDelete.Yes;
            uwg.DisplayLayout.AllowAddNewDefault = AllowAddNew.Yes;
            uwg.DisplayLayout.AllowUpdateDefault = AllowUpdate.Yes;
            uwg.DisplayLayout.ScrollBarView = ScrollBarView.Both;
            uwg.DisplayLayout.ScrollBar = ScrollBar.Always;
            uwg.DisplayLayout.AllowRowNumberingDefault = UserID.NumberingRows ? RowNumbering.Continuous : RowNumbering.None;
            uwg.DisplayLayout.RowSelectorStyleDefault.Width = Unit.Pixel(32);
            uwg.DisplayLayout.RowSelectorStyleDefault.Font.Size = FontUnit.Parse("10px");

            // Default column width; InitializeLayout applies the tab's stored grid settings after
            // its own column setup.
            uwg.DisplayLayout.ColWidthDefault = Unit.Pixel(100);

            // handlers make different solutions according to grid Id.
            // all actions must be performed in user code
            uwg.InitializeDataSource += new InitializeDataSourceEventHandler(InitializeDataSource);
            // The three handlers are static and find their tab through the grid ID, so nothing per
            // grid is captured here.
            uwg.InitializeLayout += new InitializeLayoutEventHandler(InitializeLayout);
            uwg.InitializeRow += new InitializeRowEventHandler(InitializeRow);
            // Double click and key down in cells call the same client dictionary functions used by
            // the hidden dictionary editors; the names must match functions in the page's script.
            uwg.DisplayLayout.ClientSideEvents.DblClickHandler = "CallDictionaryOnClickGrid";
            uwg.DisplayLayout.ClientSideEvents.KeyDownHandler = "CallDictionaryOnEnterGrid";

            // AfterCellUpdateER is the client hook that runs after a cell value changes.
            uwg.DisplayLayout.ClientSideEvents.AfterCellUpdateHandler = "AfterCellUpdateER";
            FontUnit fu = FontUnit.Point(8);
            uwg.Font.Size = fu;
            uwg.Font.Name = "Verdana";
            uwg.DisplayLayout.FrameStyle.Font.Size = fu;
            uwg.DisplayLayout.FrameStyle.Font.Name = "Verdana";
            uwg.DisplayLayout.HeaderStyleDefault.Font.Size = fu;
            uwg.DisplayLayout.HeaderStyleDefault.Font.Name = "Verdana";
            uwg.DisplayLayout.RowStyleDefault.Font.Size = fu;
            uwg.DisplayLayout.RowStyleDefault.Font.Name = "Verdana";

            // Added after the toolbar controls and before the editors from DrawHiddenControls.
            container.Controls.Add(uwg);
        }

        /// <summary>
        /// Кнопки заполнения
        /// </summary>
        /// <param name="tab">Переменная типа WebTab</param>
        /// <param name="data">Данные во вкладке</param>
        /// <param name="container">Контейнер</param>
        private static void DrawAdditionalControls(WebTab tab, DataTable data, System.Web.UI.Control container)
        {
            // Every toolbar control ID ends in this suffix, for example btAdd_0 for the first tab.
            string idTab = tab.index.ToString(); // 0-based.
            // Tab caption label with a horizontal rule beneath it, followed by spacer labels that
            // separate the buttons.
            Utils.CreateLabel(string.Format("lbName_{0}", idTab), "&nbsp;&nbsp;&nbsp" + tab.name + "<hr />", Color.Blue, container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator11_{0}", idTab), "&nbsp;&nbsp;&nbsp;", container.Controls);
            // Add, delete and copy appear only when the tab type is non-zero and the user may
            // edit.
            if (tab.tip != 0 && tab.IsCanEdit)
            {
                Utils.CreateImgButton(string.Format("btAdd_{0}", idTab),
                                      "Добавить...",
                                      "btnAdd_OnClick(); return false;",
                                      "KS_Images/add_element.gif",
                                      16,
                                      container.Controls);
                Utils.CreateLabel(string.Format("lbSeparator1_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
                Utils.CreateImgButton(string.Format("btDel_{0}", idTab),
                                      "Удалить...",
                                      "btnDel_OnClick(); return false;",
                                      "KS_Images/delete_element.gif",
                                      16, container.Controls);
                Utils.CreateLabel(string.Format("lbSeparator2_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
                Utils.CreateImgButton(string.Format("btCopy_{0}", idTab),
                                      "Копировать...",
                                      "btnCopy_OnClick(); return false;",
                                      "KS_Images/copy.ico",
                                      16,
                                      container.Controls);
                Utils.CreateLabel(string.Format("lbSeparator12_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
            }

            // XA_OUTKS alone gets a button that clears all marks.
            if (Utils.IsStringsEqual(tab.codeDocument, "XA_OUTKS"))
            {
                Utils.CreateImgButton(string.Format("btClearSelection_{0}", idTab),
                                      "Убрать все отмеченные",
                                      "btnClearSelection(); return false;",
                                      "KS_Images/unmark.ico",
                                      16, container.Controls);

            }
            // Clear-data appears for editable tabs whose code is none of XA_OUTKS,
            // RA_AUTOFILL_FORM and RN_WEB_KONS; for those three codes a hidden field set to "yes"
            // is written instead, with the fixed ID dop_XA_OUTKS for each of them.
            if (Utils.IsStringsEqual(tab.codeDocument, "XA_OUTKS") == false && Utils.IsStringsEqual(tab.codeDocument, "RA_AUTOFILL_FORM") == false && Utils.IsStringsEqual(tab.codeDocument, "RN_WEB_KONS") == false)
            {
                if (tab.IsCanEdit)
                {
                    Utils.CreateImgButton(string.Format("btClear_{0}", idTab),
                                          "Очистить данные",
                                          "btnClearData_OnClick(); return false;",
                                          "KS_Images/clear.jpg",
                                          16, container.Controls);
                }
            }
            else
            {
                Utils.CreateHiddenField(string.Format("dop_XA_OUTKS", idTab), "yes", container.Controls);
            }
            Utils.CreateLabel(string.Format("lbSeparator9_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
            // Filter and save-settings buttons are always shown, whatever the edit rights.
            Utils.CreateImgButton(string.Format("btFilter_{0}", idTab),
                 "Фильтр",
                 "FilterEditReportPagg();" + "return false;",
                 "KS_Images/Filter.ico",
                 16,
                 container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator10_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
            Utils.CreateImgButton(string.Format("btSaveGridSettings_{0}", idTab),
                "Сохранить настройки таблицы",
                "SaveGridSettingsER();" + "return false;",
                "KS_Images/save_grid.ico",
                16,
                container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator3_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
            // The totals and skeleton buttons need edit rights and exclude the rep_atr alias and
            // two document codes.
            if (
                tab.IsCanEdit &&
                Utils.IsStringsEqual(tab.alias, "rep_atr") == false &&
                Utils.IsStringsEqual(tab.codeDocument, "RA_AUTOFILL_FORM") == false &&
                Utils.IsStringsEqual(tab.codeDocument, "RN_WEB_KONS") == false
              )
            {
                // The totals button is shown only when linkSFDocument contains no hyphen.
                if (tab.linkSFDocument.IndexOf("-") == -1)
                {
                    Utils.CreateImgButton(string.Format("btItogi_{0}", idTab),
                                          "Расчет итогов",
                                          "SaveReport('itogi'); return false;",
                                          "KS_Images/itogi16.png",
                                          16, container.Controls);
                    Utils.CreateLabel(string.Format("lbSeparator14_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
                }
                // Inside this branch XA_OUTKS still gets the totals button but not the skeleton
                // button.
                if (Utils.IsStringsEqual(tab.codeDocument, "XA_OUTKS") == false)
                {
                    Utils.CreateImgButton(string.Format("btSkelet_{0}", idTab),
                                          "Создание скелета",
                                          "BuildSkelet(); return false;",
                                          "KS_Images/grid16.png",
                                          16, container.Controls);
                    Utils.CreateLabel(string.Format("lbSeparator15_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
                }
            }
            Utils.CreateImgButton(string.Format("btExcel_{0}", idTab),
                                  "Экспорт в Excel",
                                  "ExcelExport(); return false;",
                                  "KS_Images/excel.bmp",
                                  16, container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator16_{0}", idTab), "&nbsp;&nbsp;", container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator17_{0}", idTab), "&nbsp;&nbsp;", container.Controls);

            // Page count is the row count divided by the per-user page size, rounded up: 120 rows
            // at 50 per page give 2.4 and so 3. An empty table gives 0, which the next line raises
            // to 1 so the label never reads "1 из 0".
            int countPages = (int)Math.Ceiling((Single)data.Rows.Count / (Single)UserID.DocsInEditReport());
            countPages = (countPages == 0) ? 1 : countPages;
            // The four navigation buttons pass Go a code, 3 for first, 2 for previous, 1 for next
            // and 4 for last; the text box between them starts at page 1, and its key handler's
            // return value decides whether a key press goes through.
            Utils.CreateImgButton(string.Format("btGoBegin_{0}", idTab),
                                  "На первую",
                                  "Go(3);" + "return false;",
                                  "KS_Images/begin.png",
                                  16,
                                  container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator4_{0}", idTab), "&nbsp;", container.Controls);
            Utils.CreateImgButton(string.Format("btGoBack_{0}", idTab),
                                  "На предыдущую",
                                  "Go(2);" + "return false;",
                                  "KS_Images/prev.png",
                                  16,
                                  container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator5_{0}", idTab), "&nbsp;", container.Controls);
            Utils.CreateTextBox(string.Format("btGoPage_{0}", idTab),
                                "1",
                                "BACKGROUND:#ffffff;" +
                                "VERTICAL-ALIGN:middle;" +
                                "WIDTH:40px;COLOR:#330000;TEXT-ALIGN:right;FONT-SIZE:8pt; FONT-FAMILY: verdana; border-style:solid; border-color:#666666; border-width:1px",
                                "return GoPageKeyPressed();",
                                container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator6_{0}", idTab), "&nbsp;", container.Controls);
            Utils.CreateImgButton(string.Format("btGoNext_{0}", idTab),
                                  "На следующую",
                                  "Go(1);" + "return false;",
                                  "KS_Images/next.png",
                                  16,
                                  container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator7_{0}", idTab), "&nbsp;", container.Controls);
            Utils.CreateImgButton(string.Format("btGoEnd_{0}", idTab),
                                  "На последнюю",
                                  "Go(4);" + "return false;",
                                  "KS_Images/end.png",
                                  16,
                                  container.Controls);
            Utils.CreateLabel(string.Format("lbSeparator8_{0}", idTab), "&nbsp;", container.Controls);
            // The page label starts as "1 из N", matching the currentPage field written below.
            Utils.CreateLabel(string.Format("lbPageInfo_{0}", idTab), string.Format("1 из {0}", countPages), "8pt", 70, container.Controls);

            #region hidden fields

            // These hidden fields carry the tab's alias, link, paging, filter and grid settings
            // between server and client; deletedLinks starts empty and updatedLinks starts as
            // ",,".
            Utils.CreateHiddenField(string.Format("tabAlias_{0}", idTab), tab.alias, container.Controls);
            Utils.CreateHiddenField(string.Format("tabLink_{0}", idTab), tab.link, container.Controls);
            Utils.CreateHiddenField(string.Format("countPages_{0}", idTab), countPages.ToString(), container.Controls);
            Utils.CreateHiddenField(string.Format("currentPage_{0}", idTab), "1", container.Controls);
            Utils.CreateHiddenField(string.Format("deletedLinks_{0}", idTab), "", container.Controls);
            Utils.CreateHiddenField(string.Format("updatedLinks_{0}", idTab), ",,", container.Controls);
            Utils.CreateHiddenField(string.Format("filter_{0}", idTab), tab.FilterValue, container.Controls);
            Utils.CreateHiddenField(string.Format("gridSettings_{0}", idTab), tab.GridSettings, container.Controls);
            // The filter notice is red text when a filter is on and an empty label otherwise, so
            // the control exists either way.
            Utils.CreateLabel(string.Format("infoFilter_{0}", idTab), tab.isFilterON ? "Применен фильтр" : "",
                                        Color.FromArgb(255, 0, 0), container.Controls);
            // Only columns whose lowercased name starts with "col" are listed, comma-separated
            // with no trailing comma: Col1, NAME and col2 give "col1,col2", and with no such
            // column the field is empty.
            string updateableColumns = string.Empty;
            foreach (DataColumn col in data.Columns)
            {
                string curCol = col.ColumnName.ToLower();
                if (curCol.StartsWith("col") == true)
                    updateableColumns += string.Format("{0},", curCol);
            }
            string idUpdateColumns = string.Format("updColumnNames_{0}", tab.index);
            Utils.CreateHiddenField(idUpdateColumns, updateableColumns.TrimEnd(new char[] { ',' }), container.Controls);

            #endregion
        }

        /// <summary>
        /// Текущая вкладка
        /// </summary>
        /// <param name="uwgID">Идентификатор грида</param>
        /// <returns></returns>
        public static WebTab CurrentTab(string uwgID)
        {
            // The grid ID has the form grid_{tab index}_{rn}; part 1 indexes the report's tab list
            // and part 2 keys the cached document, so grid_0_123 reads "ER123" from the cache and
            // returns tab 0.
            string idTab = uwgID.Split('_')[2];
            string idControlTab = uwgID.Split('_')[1];
            Document doc = WSCache.Get("ER" + idTab) as Document;
            ArrayList tabs = doc.report.Tabs;
            return tabs[Convert.ToInt32(idControlTab)] as WebTab;
        }

        /// <summary>
        /// Свойство определит какая часть из хранящихся в базе данных заполняется сейчас для формы
        /// </summary>
        /// <param name="sender">Объект</param>
        /// <param name="e">Аргументы заполнения данных</param>
        public static void InitializeDataSource(object sender, UltraGridEventArgs e)
        {
            // Binds only the first page: the tab data is reloaded, and rows from index 0 up to the
            // smaller of page size and row count, minus one, are copied into a clone.
            UltraWebGrid uwg = sender as Infragistics.WebUI.UltraWebGrid.UltraWebGrid;
            WebTab tab = CurrentTab(uwg.ID);
            using (DataTable data = (DataTable)Utils.TabData_f(tab))
            {

                // With 50 rows per page and 120 rows, to is 49 and 50 rows are bound; with 30 rows
                // it is 29 and all 30 are bound; with no rows it is -1, the loop does not run and
                // the grid gets an empty table.
                int rows = UserID.DocsInEditReport();
                int Count = data.Rows.Count;
                int from = 0;
                int to = ((rows >= Count) ? (Count - 1) : (rows - 1));

                // Clone copies the schema only, so each source row's ItemArray fits the new table
                // column by column.
                using (DataTable loaded = data.Clone())
                {
                    for (int i = from; i <= to; i++)
                    {
                        loaded.Rows.Add(data.Rows[i].ItemArray);
                    }
                    uwg.DataSource = loaded;
                }
            }
        }

        /// <summary>
        /// Настройка столбцов и при первом, и при последующем заполнении
        /// </summary>
        /// <param name="sender">Объект"таблица"</param>
        /// <param name="e">Аргументы</param>
        public static void InitializeRow(object sender, RowEventArgs e)
        {
            // Runs for each row and styles each visible cell from the tab's DocumentList and the
            // row's own data.
            UltraWebGrid uwg = sender as Infragistics.WebUI.UltraWebGrid.UltraWebGrid;
            UltraGridRow ugr = e.Row;
            WebTab tab = CurrentTab(uwg.ID);
            DocumentList docList = tab.documentList;
            foreach (UltraGridColumn uwgc in uwg.Columns)
            {
                // Columns hidden in InitializeLayout are skipped.
                if (uwgc.Hidden == false)
                {
                    string curCol = uwgc.BaseColumnName.ToLower();
                    // Image columns: the cell text is looked up in a map built from the dictionary
                    // string and, when found, is replaced by the matching image shown as a centred
                    // background.
                    if (string.Compare(docList.ColumnAspType(curCol), "CustomImage", true) == 0)
                    {
                        uwgc.AllowUpdate = (docList.IsEditable(curCol) ? AllowUpdate.Yes : AllowUpdate.No);
                        string dictionary = docList.Dictionary(curCol);
                        if (Utils.IsStringEmpty(dictionary)) //при картинках пустой строкой
                            continue;// там не должно быть
                        string[] metas = dictionary.Split('@');

                        Hashtable images = new Hashtable();
                        foreach (string meta in metas)
                        {
                            string[] t_v = meta.Split('#');
                            images.Add(t_v[1], t_v[0]);
                        }
                        if (images.ContainsKey(ugr.Cells.FromKey(curCol).Text))
                        {
                            ugr.Cells.FromKey(curCol).Style.CustomRules =
                                    "Background-repeat:no-repeat;background-position-x:center";
                            ugr.Cells.FromKey(curCol).Style.BackgroundImage =
                                (string)images[ugr.Cells.FromKey(uwgc.Key).Text];
                            // The text is cleared so only the image shows.
                            ugr.Cells.FromKey(curCol).Text = "";
                        }
                        continue; //в этом месте картинок нет дальше бесполезный код - возможно где-то изза 
                        //него возникают ошибки
                    }

                    // A companion column named dop_ plus the column name holds a signed packed
                    // color; when it does not exist the value defaults to Int32.MaxValue.
                    UltraGridCell ugrc = ugr.Cells.FromKey("dop_" + curCol);
                    // The absolute value goes to Color.FromArgb as a packed ARGB value, and the
                    // sign locks the cell: -N colors the cell as N and sets AllowEditing to No,
                    // while a positive value leaves editing as it was.
                    int colorValue = (ugrc == null) ? Int32.MaxValue : Convert.ToInt32(ugrc.Value);
                    //<!--меняем цвет фона если столбец DataColor не пуст-->
                    ugr.Cells.FromKey(curCol).Style.BackColor = Color.FromArgb(Math.Abs(colorValue));

                    // запрещаем редактирование ячейки если столбец DataColor меньше нуля (заблокировано редактирование от БД) ============
                    ugr.Cells.FromKey(curCol).AllowEditing = ((colorValue < 0) ? AllowEditing.No : ugr.Cells.FromKey(curCol).AllowEditing);
                    // выделяем цветом ячейки со справочником
                    if (!Utils.IsStringEmpty(docList.Dictionary(curCol)) && !Utils.IsStringsEqual(docList.ColumnAspType(curCol), "CustomImage"))
                    {
                        // Dictionary cells get the Bisque highlight last, overriding the companion
                        // color; image columns never reach here because both of their paths end in
                        // continue.
                        ugr.Cells.FromKey(curCol).Style.BackColor = Color.Bisque;
                    }
                }
            }
        }

        /// <summary>
        /// Создаем грид
        /// </summary>
        /// <param name="sender">Грид</param>
        /// <param name="e">Аргументы по созданию грида</param>
        public static void InitializeLayout(object sender, LayoutEventArgs e)
        {
            // Configures every column from the tab's DocumentList, then applies the stored grid
            // settings and UWGwrapper's hidden-column handling.
            UltraWebGrid uwg = sender as Infragistics.WebUI.UltraWebGrid.UltraWebGrid;
            WebTab tab = CurrentTab(uwg.ID);
            DocumentList docList = tab.documentList;
            int sn = 1;
            foreach (UltraGridColumn uwgc in uwg.Columns)
            {
                // Lowercasing here makes keys match the lowercase IDs and the FromKey lookups used
                // in DrawHiddenControls and InitializeRow.
                uwgc.BaseColumnName = uwgc.BaseColumnName.ToLower();
                uwgc.Key = uwgc.BaseColumnName; // Ключи колонок приводим к нижнему регистру, т.к. ругается грид, что ключи должны быть уникальны.
                string curCol = uwgc.BaseColumnName;
                uwgc.CellStyle.Wrap = true;
                uwgc.HeaderText = docList.ColumnCaption(uwgc.BaseColumnName);
                // A header is fixed only when ColumnFixedValue is exactly 1.
                uwgc.Header.Fixed = (docList.ColumnFixedValue(curCol) == 1);
                HorizontalAlign align = HorizontalAlign.Left;
                // Columns without a caption become an "M" checkbox column when typed checkbox or
                // named checked; otherwise they are marked hidden.
                if (uwgc.HeaderText.Length == 0)
                {
                    if (string.Compare(docList.ColumnAspType(curCol), "checkbox", true) == 0 ||
                        string.Compare(curCol, "checked", true) == 0) //checked используется для выбора ячеек для размножения данных
                    {
                        uwgc.Type = ColumnType.CheckBox;
                        uwgc.AllowUpdate = AllowUpdate.Yes;
                        uwgc.HeaderText = "M";
                        align = HorizontalAlign.Center;
                    }
                    else
                    {
                        uwgc.Hidden = true;
                    }
                }
                // Visibility is then taken from bit 0 of ColumnVisible alone, replacing whatever
                // was set above: 1 or 3 show the column, 0 or 2 hide it.
                uwgc.Hidden = ((docList.ColumnVisible(uwgc.BaseColumnName) & 1) == 0);
                // Read-only columns are greyed, except image columns, which keep their own
                // background.
                if (docList.IsEditable(curCol) == false)
                {
                    uwgc.AllowUpdate = AllowUpdate.No;
                    if (string.Compare(docList.ColumnAspType(curCol), "CustomImage", true) != 0)
                    {
                        uwgc.CellStyle.BackColor = Color.Gainsboro;
                    }
                }
                else
                {
                    uwgc.AllowUpdate = AllowUpdate.Yes;
                    //берем прилепленный textEdit
                    string dict = docList.Dictionary(curCol);
                    // This condition matches the one DrawHiddenControls uses to create the dict_
                    // editors, so the lookup finds the control added there; if the two conditions
                    // drift apart, the cast yields null and reading its ID throws.
                    if (!Utils.IsStringEmpty(dict) && !Utils.IsStringsEqual(docList.ColumnAspType(curCol), "CustomImage"))
                    {
                        string idTextEditor = string.Format("dict_{0}_{1}", tab.index, curCol);

                        Control ctr = ((Control)uwg).Parent.FindControl(idTextEditor);
                        WebTextEdit wte = (WebTextEdit)ctr;
                        uwgc.EditorControlID = wte.ID;
                        uwgc.Type = ColumnType.EditorControl;
                        //смотрим Dictionary - если не пусто то нужно 
                        //выводить другим цветом
                        uwgc.CellStyle.BackColor = Color.Bisque;
                        uwgc.DataType = "Decimal";
                    }
                    else if (Utils.IsStringEmpty(dict) && docList.ColumnValType(curCol) == DocumentList.FieldValType.dpDecimal)
                    {
                        // берем прилелененый WebNumericEdit.
                        string idNumericEditor = string.Format("wne_{0}_{1}", tab.index, curCol);
                        Control ctr = ((Control)uwg).Parent.FindControl(idNumericEditor);
                        WebNumericEdit wne = (WebNumericEdit)ctr;
                        uwgc.DataType = "System.Double";
                        uwgc.EditorControlID = wne.ID;
                        uwgc.Type = ColumnType.EditorControl;
                        align = HorizontalAlign.Right;
                        uwgc.CellStyle.Wrap = false;
                    }
                }
                if (uwgc.Hidden == false)
                {
                    // Visible columns get an HTML header with the column's order number on top,
                    // blank when the order is "0", and the caption below, so order 3 and caption
                    // Сумма show 3 above Сумма.
                    string colOrder = docList.GetColumnOrder(curCol);
                    colOrder = colOrder == "0" ? "" : colOrder;
                    string header = "<table cellSpacing=0 width=100% height=100%><tr><td align=center height=15><font color=#eeefff><b>" + colOrder + "</b></font></td></tr>";
                    header += "<tr><td align=center style='FONT-SIZE: 12px; COLOR: antiquewhite; FONT-FAMILY: Verdana'>" + uwgc.HeaderText + "</td></tr>";
                    header += "</table>";
                    uwgc.HeaderText = header;
                    sn++;

                }
                // Alignment is Left by default, Center for checkbox columns and Right for
                // numeric-editor columns.
                uwgc.CellStyle.HorizontalAlign = align;
            }
            // Stored grid settings are applied after the per-column setup, followed by
            // UWGwrapper's hidden-column and checkbox handling, so either call can override what
            // the loop set.
            UWGwrapper.SetGridSettings(uwg, tab.GridSettings, tab.documentList.Schema);
            UWGwrapper.SetHiddenColumnsAndCheckbox(uwg, tab.documentList);
        }

        /// <summary>
        /// Prepares a tab for the external client grid. It writes a marker field and stores the
        /// settings from ExtGridUtils on the tab. Instead of real buttons, it emits the toolbar as
        /// a comma-separated list of button names in ExtButtons_{tab}, plus the same paging, filter
        /// and column fields the classic toolbar writes.
        /// </summary>
        public static void InitExtGrid(WebTab tab, DataTable data, System.Web.UI.Control container)
        {
            Utils.CreateHiddenField(string.Format("extGridPanel_{0}", tab.index), "param_paruram", container.Controls);

            // The result is kept on the tab, so later code reading tab.ExtGridSettings sees the
            // settings built for this data.
            tab.ExtGridSettings = ExtGridUtils.GetGridSettings(tab, data, container);
            string idTab = tab.index.ToString(); // 0-based.

            String ButtonSet = "";

            // The list follows the same rules as DrawAdditionalControls, plus btUnlock beside the
            // skeleton button; a fully enabled editable tab yields "btAdd, btDel,
            // btCopy,btClear,btFilter,btSaveGridSettings,btItogi,btSkelet,btUnlock,btExcel", with
            // spaces only after the first three names.
            if (tab.tip != 0 && tab.IsCanEdit)
            {
                ButtonSet += "btAdd, btDel, btCopy,";
            }

            if (Utils.IsStringsEqual(tab.codeDocument, "XA_OUTKS") == false && Utils.IsStringsEqual(tab.codeDocument, "RA_AUTOFILL_FORM") == false && Utils.IsStringsEqual(tab.codeDocument, "RN_WEB_KONS") == false)
            {
                if (tab.IsCanEdit)
                {
                    ButtonSet += string.Format("btClear,");
                }
            }
            else
            {
                Utils.CreateHiddenField(string.Format("dop_XA_OUTKS", idTab), "yes", container.Controls);
            }

            ButtonSet += "btFilter,";
            ButtonSet += "btSaveGridSettings,";

            if (
                tab.IsCanEdit &&
                Utils.IsStringsEqual(tab.alias, "rep_atr") == false &&
                Utils.IsStringsEqual(tab.codeDocument, "RA_AUTOFILL_FORM") == false &&
                Utils.IsStringsEqual(tab.codeDocument, "RN_WEB_KONS") == false
              )
            {
                if (tab.linkSFDocument.IndexOf("-") == -1)
                {
                    ButtonSet += "btItogi,";
                }
                if (Utils.IsStringsEqual(tab.codeDocument, "XA_OUTKS") == false)
                {
                    ButtonSet += "btSkelet,btUnlock,";
                }

            }

            ButtonSet += "btExcel";

            // Same page count as the classic toolbar: the row count over the page size, rounded up
            // and never below 1.
            int countPages = (int)Math.Ceiling((Single)data.Rows.Count / (Single)UserID.DocsInEditReport());
            countPages = (countPages == 0) ? 1 : countPages;


            Utils.CreateHiddenField(string.Format("ExtButtons_{0}", idTab), ButtonSet, container.Controls);
            Utils.CreateHiddenField(string.Format("tabAlias_{0}", idTab), tab.alias, container.Controls);
            Utils.CreateHiddenField(string.Format("tabLink_{0}", idTab), tab.link, container.Controls);
            Utils.CreateHiddenField(string.Format("countPages_{0}", idTab), countPages.ToString(), container.Controls);
            Utils.CreateHiddenField(string.Format("currentPage_{0}", idTab), "1", container.Controls);
            Utils.CreateHiddenField(string.Format("deletedLinks_{0}", idTab), "", container.Controls);
            Utils.CreateHiddenField(string.Format("updatedLinks_{0}", idTab), ",,", container.Controls);
            Utils.CreateHiddenField(string.Format("filter_{0}", idTab), tab.FilterValue, container.Controls);
            Utils.CreateHiddenField(string.Format("gridSettings_{0}", idTab), tab.GridSettings, container.Controls);

            Utils.CreateLabel(string.Format("infoFilter_{0}", idTab), tab.isFilterON ? "Применен фильтр" : "", Color.FromArgb(255, 0, 0), container.Controls);

            // Lists columns starting with "col" exactly as DrawAdditionalControls does, so both
            // grid kinds send the same column list.
            string updateableColumns = string.Empty;
            foreach (DataColumn col in data.Columns)
            {
                string curCol = col.ColumnName.ToLower();
                if (curCol.StartsWith("col") == true)
                    updateableColumns += string.Format("{0},", curCol);
            }
            string idUpdateColumns = string.Format("updColumnNames_{0}", tab.index);
            Utils.CreateHiddenField(idUpdateColumns, updateableColumns.TrimEnd(new char[] { ',' }), container.Controls);
        }

        public enum GridFix
        {
            NO,
            YES
        }
    }
}
