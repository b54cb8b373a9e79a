/*
 * Edits one stored selection, named by the "link" request value, as a report-building screen. The
 * first request builds a DynSelection and caches it in WSCache under "DynamicSelection". It then
 * fills a checkbox tree of forms, tables and columns that loads on demand, and marks the columns
 * the selection already holds. It also fills three grids: available analytic features, those
 * placed in rows, and those placed in columns. Later requests are AjaxPro calls on a new page
 * instance, so each one reads the cached selection, changes it and caches it again. PrintSelection
 * turns the selection's result datasets into an Excel workbook in a per-session temp folder and
 * returns its URL. Order matters on first load: SetChecks fills m_apChecks and TreeFill fills
 * m_atrNames, and InitializeWebForm reads both.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.IO;
using System.Collections.Generic;

using Infragistics.WebUI.UltraWebNavigator;
using Infragistics.WebUI.WebDataInput;
using Infragistics.WebUI.UltraWebToolbar;
using Infragistics.WebUI.UltraWebGrid;

using AjaxPro;

using Keysystems.WebClient.Common;

using Infragistics.Documents.Excel;

namespace WebDKS {
    /// <summary>
    /// The page keeps its own view state in Session, so session access is required on every
    /// request, including AjaxPro calls.
    /// </summary>
    public class DynamicSelection : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState {
        /// <summary>
        /// Set only on the first, non-postback request and in the Ajax methods that reload it from
        /// WSCache. On other postbacks it stays null, so handlers read the cached selection
        /// instead.
        /// </summary>
        DynSelection m_sel;
        protected System.Web.UI.WebControls.Label Label3;
        protected Infragistics.WebUI.WebDataInput.WebTextEdit tbName;
        protected System.Web.UI.WebControls.Label Label4;
        protected Infragistics.WebUI.WebDataInput.WebTextEdit tbComment;
        protected System.Web.UI.WebControls.Label Label5;
        protected System.Web.UI.WebControls.DropDownList ddlPeriodType;
        protected System.Web.UI.WebControls.Label Label6;
        protected Infragistics.WebUI.WebDataInput.WebNumericEdit wneBeginYear;
        protected System.Web.UI.WebControls.DropDownList ddlBeginMonth;
        protected System.Web.UI.WebControls.Label Label7;
        protected Infragistics.WebUI.WebDataInput.WebNumericEdit wneEndYear;
        protected System.Web.UI.WebControls.DropDownList ddlEndMonth;
        protected Infragistics.WebUI.UltraWebToolbar.UltraWebToolbar UltraWebToolbar1;
        protected Infragistics.WebUI.WebDataInput.WebImageButton btAdvanced;
        protected Infragistics.WebUI.WebDataInput.WebImageButton btRefreshTree;
        protected Infragistics.WebUI.UltraWebNavigator.UltraWebTree uwTree;
        protected System.Web.UI.WebControls.Panel Panel1;
        protected System.Web.UI.WebControls.Button btToRows;
        protected System.Web.UI.WebControls.Button btToCols;
        protected System.Web.UI.WebControls.Label Label8;
        protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwgAP;
        protected Infragistics.WebUI.Misc.WebAsyncRefreshPanel warpAP;
        protected System.Web.UI.WebControls.Button btRowsToCols;
        protected System.Web.UI.WebControls.ImageButton btRowsDelete;
        protected System.Web.UI.WebControls.ImageButton btRowsFilter;
        protected System.Web.UI.WebControls.ImageButton btRowsFilterOff;
        protected System.Web.UI.WebControls.ImageButton btRowUp;
        protected System.Web.UI.WebControls.ImageButton btRowDown;
        protected System.Web.UI.WebControls.Label Label1;
        protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwgAPRows;
        protected System.Web.UI.WebControls.CheckBox cbRowSum;
        protected System.Web.UI.WebControls.CheckBox cbRowAdd;
        protected System.Web.UI.WebControls.Button btColsToRows;
        protected System.Web.UI.WebControls.ImageButton btColsDelete;
        protected System.Web.UI.WebControls.ImageButton btColsFilter;
        protected System.Web.UI.WebControls.ImageButton btColsFilterOff;
        protected System.Web.UI.WebControls.ImageButton btColUp;
        protected System.Web.UI.WebControls.ImageButton btColDown;
        protected System.Web.UI.WebControls.Label Label2;
        protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwgAPCols;
        protected System.Web.UI.WebControls.CheckBox cbColSum;
        protected System.Web.UI.WebControls.CheckBox cbColAdd;
        protected System.Web.UI.WebControls.Button btExec;
        protected System.Web.UI.WebControls.Button btSave;
        protected System.Web.UI.WebControls.Button btExit;
        protected Infragistics.WebUI.Misc.WebAsyncRefreshPanel warpAPRows;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        /// <summary>
        /// Each entry is "columnCode|columnText|tableText|formText", with the form text cut to 15
        /// characters and trimmed. SetChecks fills it, and the type "1" case in InitializeWebForm
        /// searches it. It lives only for one request.
        /// </summary>
        private ArrayList m_apChecks = new ArrayList();
        /// <summary>
        /// Entries are "atrCode|atrName|link_f", gathered while TreeFill adds nodes. The list is
        /// written to WSCache as "AtrNames", and the type "2" case in InitializeWebForm looks names
        /// up in it by code.
        /// </summary>
        private ArrayList m_atrNames = new ArrayList();

        /// <summary>
        /// View state is read from Session rather than from a hidden field, under one fixed key. A
        /// later save from another instance of this page in the same session replaces it.
        /// </summary>
        protected override object LoadPageStateFromPersistenceMedium() {
            return Session["DynamicSelectionState"];
        }

        /// <summary>
        /// Session.Add replaces any value already stored under the key, so only the latest state of
        /// the page is kept.
        /// </summary>
        protected override void SavePageStateToPersistenceMedium(object viewState) {
            Session.Add("DynamicSelectionState", viewState);
        }

        protected void Page_Load(object sender, System.EventArgs e){

            // No-cache makes the browser fetch the page again each time instead of showing a stale
            // selection.
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // AjaxPro
            AjaxPro.Utility.RegisterTypeForAjax(typeof(DynamicSelection));

            // Postbacks rebuild nothing here and rely on the view state kept in Session and the
            // selection kept in WSCache.
            if (IsPostBack)
                return;

            string link = Request["link"];
            string cmd = Request["cmd"];

            // A fresh selection object is built from the request's link. It replaces whatever was
            // cached for this session.
            m_sel = new DynSelection(link); 
            m_sel.Cmd = cmd;
            // The selection is cached before the tree is filled because TreeFill reads it back
            // from WSCache, not from m_sel.
            WSCache.Set(m_sel, "DynamicSelection");

            // The tree is configured and the panel triggers are set before the top level is
            // loaded, so root nodes get the checkbox and load-on-demand settings.
            InitializeTreeAndSpinButtons();
            SetWARPTriggers();
            TreeFill(null, uwTree);
            // SetChecks expands and checks the stored columns and records them in m_apChecks,
            // which InitializeWebForm needs to name type "1" features.
            SetChecks(m_sel);
            InitializeWebForm();
            // Expanding everything shows the branches that SetChecks loaded, so checked columns
            // are visible at once.
            uwTree.ExpandAll();
        }

        /// <summary>
        /// Adds the children of node to the tree, or the root level when node is null, from the
        /// rows that GetSelectionNodes returns for the parent code. The parent code is the first
        /// field of DataPath; a node with DataPath "12,3,0,0" asks for code "12", and the root
        /// level asks for "0". Called on first load, from SetChecks for each branch it opens, on
        /// demand-load callbacks and on tree refresh.
        /// </summary>
        private void TreeFill(Node node, UltraWebTree uwTree) {

            DynSelection dynsel = WSCache.Get("DynamicSelection") as DynSelection;

            // Код узла
            string val = (node == null) ? "0" : ((Leaf)node).DataPath.Split(',')[0];

            // Without a cached selection no nodes are added, but AtrNames is still written and the
            // width is still set below.
            if(dynsel != null){
                // Добавляем элементы
                DataSet ds = dynsel.GetSelectionNodes(val);
                // A missing dataset ends the method before AtrNames and the tree width are
                // updated.
                if (ds == null)
                    return;

                if (ds.Tables[0] == null)
                    return;
                
                DataTable dt = ds.Tables[0];
                
                // Each row describes one child: its link, display name, image, column type and
                // matching attribute codes and names, given as parallel comma lists.
                foreach (DataRow dr in dt.Rows) {
                
                    string link = dr["link"].ToString().Trim();
                    string name = dr["name"].ToString().Trim();
                    string imageIndex = dr["imageindex"].ToString().Trim();
                    string type = dr["col_type"].ToString().Trim();
                    string atrCodes = dr["atr_code"].ToString().Trim();
                    string atrNames = dr["atr_name"].ToString().Trim();
                
                    Node tmpnode;
                    // Root nodes are created through Nodes.Add with the link as a second argument.
                    // Deeper nodes get only their text and are appended to the parent.
                    if (node == null) { // Элементы верхнего уровня
                        tmpnode = uwTree.Nodes.Add(name, link);
                    }
                    else { // Остальные
                        tmpnode = new Infragistics.WebUI.UltraWebNavigator.Node();
                        tmpnode.Text = name;
                        node.Nodes.Add(tmpnode);
                    }
                
                    tmpnode.ShowExpand = Convert.ToInt32(dr["childrens"]) == 0;
                
                    // DataPath holds "link,link_f,link_t,link_c". SetChecks compares field 1 with
                    // the selection's forms, field 2 with its tables and field 3 with its columns.
                    // TreeFill itself uses field 0 as the parent code.
                    tmpnode.DataPath = link + "," +
                        dr["link_f"] + "," +
                        dr["link_t"] + "," +
                        dr["link_c"];
                
                    // Tag packs "col_type|atr_code|atr_name" into one string for the node.
                    tmpnode.Tag = type + "|" + atrCodes + "|" + atrNames;
                
                    // Codes and names are paired by position. An empty atr_code splits into one
                    // empty element, which the check below skips, so such rows add nothing.
                    string[] codes = atrCodes.Split(',');
                    string[] names = atrNames.Split(',');
                
                    // The loop runs over codes, so names must have at least as many entries as
                    // codes.
                    for (int i = 0; i < codes.Length; i++) {
                        if (atrCodes != "")
                            if (!m_atrNames.Contains(codes[i] + "|" + names[i])) {
                                m_atrNames.Add(codes[i] + "|" + names[i] + "|" + dr["link_f"]);
                            }
                    }
                
                    // DataKey also holds the node's own link, the same value as the first field of
                    // DataPath.
                    tmpnode.DataKey = link;
                
                    // An image index of "0" leaves the default node image. Otherwise
                    // nodeSelection/<index>.gif is used for both the normal and the selected
                    // state.
                    if (imageIndex != "0") {
                        tmpnode.ImageUrl = "nodeSelection/" + imageIndex + ".gif";
                        tmpnode.SelectedImageUrl = "nodeSelection/" + imageIndex + ".gif";
                    }
                }
            
            }
        
            // The list holds every attribute gathered in this request across all TreeFill calls,
            // so a demand-load request caches only what it added itself.
            WSCache.Set(m_atrNames, "AtrNames");

            // The int converts to a pixel Unit, so this 480-pixel width replaces the 100% width
            // set in InitializeTreeAndSpinButtons.
            uwTree.Width = 480;
        }

        /// <summary>
        /// Walks exactly three levels (forms, tables, columns) instead of recursing. Only the
        /// branches that the selection refers to are loaded, and the stored columns are checked and
        /// recorded in m_apChecks.
        /// </summary>
        private void SetChecks(DynSelection sel){

            // Элементов всего 3 уровня - решили не делать рекурсивно

            foreach(Node form in uwTree.Nodes){
                
                // Field 1 of a root's DataPath (link_f) identifies the form, as set up by
                // TreeFill.
                string[] vals = ((Leaf)form).DataPath.Split(',');
                
                // Only forms that the selection contains are loaded. Other roots stay collapsed
                // and load later on demand.
                if(sel.forms.Contains(vals[1])){
                    
                    // экспанд тут
                    TreeFill(form, uwTree);
                    
                    // form.Nodes holds the tables only after the TreeFill call above, which loads
                    // them synchronously.
                    foreach(Node table in form.Nodes){
                        
                        string[] vals1 = ((Leaf)table).DataPath.Split(',');
                        
                        // Tables are matched on field 2 (link_t) and, if they match, have their
                        // columns loaded in turn.
                        if(sel.tables.Contains(vals1[2])){
                            
                            TreeFill(table, uwTree);
                            
                            foreach(Node column in table.Nodes){
                                
                                string[] vals2 = ((Leaf)column).DataPath.Split(',');
                                
                                // Columns are matched on field 3 (link_c). A match is checked and
                                // recorded.
                                if(sel.columns.Contains(vals2[3])){
                                    ((Leaf)column).Checked = true;
                                    
                                    // The record is "code|column|table|form". A form title such as
                                    // "Quarterly balance report" is cut to its first 15
                                    // characters, "Quarterly balan", and then trimmed.
                                    m_apChecks.Add(vals2[3] + "|" + ((Leaf)column).Text + "|" + ((Leaf)table).Text + 
                                        "|" + ((Leaf)form).Text.Substring(0, Math.Min(15, ((Leaf)form).Text.Length)).Trim());
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Loads the children of the node being expanded in the tree that raised the event.
        /// </summary>
        public void uwTree_DemandLoad1(object sender, Infragistics.WebUI.UltraWebNavigator.WebTreeNodeEventArgs e) {
            TreeFill(e.Node, (UltraWebTree)sender);
        }

        /// <summary>
        /// Sets the tree's look, script files and client check handler, and switches it to manual
        /// load-on-demand so that children arrive through DemandLoad callbacks.
        /// </summary>
        private void InitializeTreeAndSpinButtons() {

            uwTree.Height  = new Unit(100, UnitType.Percentage);
            uwTree.Width   = new Unit(100, UnitType.Percentage);
            // Checkboxes are what SetChecks marks and what the client-side NodeChecked handler
            // reacts to.
            uwTree.CheckBoxes = true;
            uwTree.BackColor = Color.White;
            uwTree.ImageDirectory = "ks_images"; 
                                    
            uwTree.ExpandImage = "ig_treePlus.gif";			
            uwTree.CollapseImage = "ig_treeMinus.gif";
            uwTree.JavaScriptFilename = "ks_scripts/ig/ig_webtree.js";
            uwTree.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";

            uwTree.WebTreeTarget = Infragistics.WebUI.UltraWebNavigator.WebTreeTarget.ClassicTree;
            
            uwTree.ClientSideEvents.NodeChecked = "NodeChecked";

            // With manual callbacks the tree shows the prompt below while a branch is fetched, and
            // the DemandLoad handler fills it.
            uwTree.LoadOnDemand = Infragistics.WebUI.UltraWebNavigator.LoadOnDemand.ManualSmartCallbacks;
            uwTree.LoadOnDemandPrompt = "<b>Идет загрузка....</b>";
            uwTree.DemandLoad += new Infragistics.WebUI.UltraWebNavigator.DemandLoadEventHandler(uwTree_DemandLoad1);
        }

        /// <summary>
        /// Builds the three analytic-feature grids and loads the header fields, status buttons and
        /// period lists from the selection. Returns at once when m_sel is null, which happens on
        /// any call outside the first load.
        /// </summary>
        private void InitializeWebForm(){
            if(m_sel == null)
                return;
            
            // These buttons run client-side script only and return false, so they never post the
            // form back.
            btExit.Attributes["onclick"] = "self.close(); return false;";
            btSave.Attributes["onclick"] = "DoSave(); return false;";
            btExec.Attributes["onclick"] = "DoPrint(); return false;";
            btRowUp.Attributes["onclick"] = "ExchangeRowsInGrid('uwgAPRows', 'up'); return false;";
            btRowDown.Attributes["onclick"] = "ExchangeRowsInGrid('uwgAPRows', 'down'); return false;";
            btColUp.Attributes["onclick"] = "ExchangeRowsInGrid('uwgAPCols', 'up'); return false;";
            btColDown.Attributes["onclick"] = "ExchangeRowsInGrid('uwgAPCols', 'down'); return false;";
            btAdvanced.Attributes["onclick"] = "btAdvanced_Click(); return false;";

            // Period changes call client-side DoUpdate; the server-side SelectedIndexChanged
            // handler is wired separately in InitializeComponent.
            ddlPeriodType.Attributes["onChange"] = "DoUpdate();";
            ddlBeginMonth.Attributes["onChange"] = "DoUpdate();";
            ddlEndMonth.Attributes["onChange"] = "DoUpdate();";
            
            // One schema serves all three grids. Rows are later added by position (name, visible,
            // itog, formula, condition, filter, type, link, code), so changing the column order
            // changes where values land. The tenth column, "state", is never filled here.
            DataTable m_apData = new DataTable();
            DataColumn dcName = new DataColumn("name", typeof(string));
            dcName.Caption = "Имя";
            m_apData.Columns.Add(dcName);
            DataColumn dcVisible = new DataColumn("visible", typeof(string));
            dcVisible.Caption = "Отображать";
            m_apData.Columns.Add(dcVisible);
            DataColumn dcMakeItog = new DataColumn("itog", typeof(string));
            dcMakeItog.Caption = "Итог";
            m_apData.Columns.Add(dcMakeItog);
            DataColumn dcFormula = new DataColumn("formula", typeof(string));
            dcFormula.Caption = "Доп";
            m_apData.Columns.Add(dcFormula);
            DataColumn dcCondition = new DataColumn("condition", typeof(string));
            dcCondition.Caption = "Условие";
            m_apData.Columns.Add(dcCondition);
            m_apData.Columns.Add(new DataColumn("filter", typeof(string)));
            m_apData.Columns.Add(new DataColumn("type", typeof(string)));
            m_apData.Columns.Add(new DataColumn("link", typeof(string)));
            m_apData.Columns.Add(new DataColumn("code", typeof(string)));
            m_apData.Columns.Add(new DataColumn("state", typeof(string)));
            
            // Clone copies only the schema. The copies are taken before any rows are added, so the
            // row and column tables start empty.
            DataTable m_apRowData = m_apData.Clone();
            DataTable m_apColData = m_apData.Clone();
            
            // Добавляем все без фильтров
            DataSet dsapl = SQLCommon.ExecuteDataSet(string.Format("SELECT * from report_analitics_ap_list"));
            // Every available feature starts in the available list as type "0" and visible, before
            // the selection's own placement is applied.
            for (int i = 0; i < dsapl.Tables[0].Rows.Count; i++) {
                DataRow dr = m_apData.NewRow();
                dr["link"] = dsapl.Tables[0].Rows[i]["link"];
                dr["name"] = dsapl.Tables[0].Rows[i]["name"];
                dr["code"] = dsapl.Tables[0].Rows[i]["code"];
                dr["type"] = "0";
                dr["visible"] = "1";
                m_apData.Rows.Add(dr);
            }
            // AcceptChanges marks the loaded rows as unchanged, so the later removals take rows
            // out at once instead of only marking them deleted.
            m_apData.AcceptChanges();
            
            // Получаем параметры выборки
            long linkUp;
            // A missing or non-numeric link leaves linkUp at 0, and the query then asks for
            // features with link_up 0.
            long.TryParse(Request["link"], out linkUp);
            DataSet ds = SQLCommon.ExecuteDataSet(string.Format("SELECT * from report_analitics_ap where link_up={0}", linkUp));
            // Each stored feature of the selection is named and then placed in the rows grid, the
            // columns grid or the available list, according to row_col.
            foreach (DataRow dr in ds.Tables[0].Rows) {
                
                // Собираем информацию
                string type = dr["type"].ToString();
                string visible = dr["visible"].ToString();
                string makeitog = dr["itog"].ToString();
                string formula = dr["formula"].ToString();
                // A row_col value of "0" means rows, "1" means columns and "2" means the available
                // list, both here and in the sum and add flags below.
                string rowcol = dr["row_col"].ToString();
                // Фильтр может быть пустым
                string filter = (dr["condition"] == null) ? "" : dr["condition"].ToString();
                
                string name = "";
                string link = "";
                string code = "";
                
                // Types "0", "1" and "2" find a name for the feature. Types "3" and "4" only set
                // checkboxes and leave name empty, so they add no grid row.
                switch (type) {
                    
                    // A document feature is taken out of the available list, with its name and
                    // code, so that it is not shown in both places.
                    case "0":
                        {
                            // Doc
                            // Удаляем по ссылке
                            link = dr["link_list"].ToString();
                            if (link != "") {
                                // The loop runs backwards so that removing a row does not shift
                                // the rows still to be checked.
                                for (int i = m_apData.Rows.Count - 1; i >= 0; i--) {
                                    DataRow d = m_apData.Rows[i];
                                    if (Convert.ToString(m_apData.Rows[i]["link"]) == link) {
                                        name = Convert.ToString(m_apData.Rows[i]["name"]);
                                        code = Convert.ToString(m_apData.Rows[i]["code"]);
                                        m_apData.Rows.Remove(d);
                                    }
                                }
                            }
                            else
                                Logger.ERROR("Некорректный аналитический признак");
                            break;
                        }
                    
                    // A column feature gets code "C" plus link_alias, and its name is built from
                    // the m_apChecks entry with the same column code. With m_apChecks holding
                    // "57|Amount|Sales|Form A", link_alias "57" gives the name "Amount|Sales|Form
                    // A" and code "C57".
                    case "1":
                        {
                            // AP
                            link = dr["link_alias"].ToString();
                            code = "C" + link;
                            // link_alias - по нему определяем, что нужно и вычисляем name
                            foreach (string s in m_apChecks) {
                                string[] vals = Convert.ToString(s).Split('|');
                                if (vals[0] == link) {
                                    name = vals[1] + "|" + vals[2] + "|" + vals[3].Trim();
                                }
                            }
                            break;
                        }
                    
                    // An attribute feature is named from the m_atrNames entry whose first field
                    // equals atr_code; the last match wins.
                    case "2":
                        {
                            // Atr
                            code = dr["atr_code"].ToString();
                            foreach (string s in m_atrNames) {
                                if (code == s.ToString().Split('|')[0])
                                    name = s.ToString().Split('|')[1];
                            }
                            break;
                        }
                    
                    // Type "3" only ticks the sum checkbox for rows (row_col "0") or for columns
                    // (row_col "1").
                    case "3":
                        if (rowcol == "0")
                            cbRowSum.Checked = true;
                        if (rowcol == "1")
                            cbColSum.Checked = true;
                        
                        break;
                    
                    // Type "4" only ticks the add checkbox for rows or for columns, chosen the
                    // same way.
                    case "4":
                        if (rowcol == "0")
                            cbRowAdd.Checked = true;
                        if (rowcol == "1")
                            cbColAdd.Checked = true;
                        
                        break;

                    // An unknown type gets a marker name, so it still shows up in a grid and can
                    // be noticed.
                    default:
                        name = "!!! ERROR !!!";
                        Logger.ERROR("Неопознанный аналитический признак");
                        break;
                }

                // Only features that got a name are added, which leaves out types "3" and "4" and
                // unmatched features.
                if (name != "") {
                    // new DataTable
                    DataTable dt = new DataTable();
                    switch (Convert.ToString(rowcol)) {
                        case "0":
                            dt = m_apRowData;
                            break;
                        case "1":
                            dt = m_apColData;
                            break;
                        case "2":
                            dt = m_apData;
                            break;
                    }
                    // The condition column receives the stored condition, and the filter column
                    // receives an empty string. The state column is left null.
                    dt.Rows.Add(new object[]{name, visible, makeitog, formula, filter, "", type, link, code});
                }
            }

            uwgAP.DataSource = m_apData;
            uwgAP.DataBind();
            uwgAPRows.DataSource = m_apRowData;
            uwgAPRows.DataBind();
            uwgAPCols.DataSource = m_apColData;
            uwgAPCols.DataBind();

            // The loop starts at 1, so the available grid shows only the name column. The row and
            // column grids hide columns from index 5 on (filter, type, link, code and state) and
            // keep name, visible, itog, formula and condition.
            for (int i = 1; i < m_apData.Columns.Count; i++) {
                uwgAP.Columns[i].Hidden = true;
                if (i > 4) {
                    uwgAPRows.Columns[i].Hidden = true;
                    uwgAPCols.Columns[i].Hidden = true;
                }
            }

            // The grid setup looks columns up by key, so it has to run after DataBind has created
            // them. Among other things it hides the formula column as well.
            InitUltraWebGrid(uwgAP);
            InitUltraWebGrid(uwgAPRows);
            InitUltraWebGrid(uwgAPCols);
            
            // Moving features between grids happens in client-side script, without a postback.
            btToRows.Attributes["onclick"] = "moveRow('uwgAP', 'uwgAPRows');return false;";
            btToCols.Attributes["onclick"] = "moveRow('uwgAP', 'uwgAPCols');return false;";
            btRowsDelete.Attributes["onclick"] = "moveRow('uwgAPRows', 'uwgAP');return false;";
            btRowsToCols.Attributes["onclick"] = "moveRow('uwgAPRows', 'uwgAPCols');return false;";
            btRowsFilter.Attributes["onclick"] = "filter('uwgAPRows');return false;";
            btRowsFilterOff.Attributes["onclick"] = "clearFilterById('uwgAPRows');return false;";
            btColsDelete.Attributes["onclick"] = "moveRow('uwgAPCols', 'uwgAP');return false;";
            btColsToRows.Attributes["onclick"] = "moveRow('uwgAPCols', 'uwgAPRows');return false;";
            btColsFilter.Attributes["onclick"] = "filter('uwgAPCols');return false;";
            btColsFilterOff.Attributes["onclick"] = "clearFilterById('uwgAPCols');return false;";
            
            //Заполняем остальные поля
            tbName.Text = m_sel.name;
            // Name and comment come straight from the cached selection.
            tbComment.Text = m_sel.comments;

            // Each toolbar button i (button0 to button7) is shown pressed when bit i of status is
            // set. Status 5 (binary 101), for example, presses button0 and button2.
            int status = Convert.ToInt32(m_sel.status);

            TBarButton tbb;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button0");
            tbb.Selected = (status & 0x1) == 0x1;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button1");
            tbb.Selected = (status & 0x2) == 0x2;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button2");
            tbb.Selected = (status & 0x4) == 0x4;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button3");
            tbb.Selected = (status & 0x8) == 0x8;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button4");
            tbb.Selected = (status & 0x10) == 0x10;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button5");
            tbb.Selected = (status & 0x20) == 0x20;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button6");
            tbb.Selected = (status & 0x40) == 0x40;
            tbb = (TBarButton)UltraWebToolbar1.Items.FromKey("button7");
            tbb.Selected = (status & 0x80) == 0x80;

            // The items are rebuilt on each first load. Their order (year, quarter, month, all
            // periods) matches the index mapping below and in ddlPeriodType_SelectedIndexChanged.
            ddlPeriodType.Items.Clear();
            ddlPeriodType.Items.Add(new ListItem("Год","Year"));
            ddlPeriodType.Items.Add(new ListItem("Квартал", "Quartal"));
            ddlPeriodType.Items.Add(new ListItem("Месяц", "Month"));
            ddlPeriodType.Items.Add(new ListItem("Все периоды", "All"));

            // Period type codes 1, 2, 4 and 8 map to indexes 0 to 3. Any other value is logged and
            // leaves the default selection.
            int periodType = Convert.ToInt32(m_sel.period_type);

            switch (periodType) {
                case 1:
                    ddlPeriodType.SelectedIndex = 0;
                    break;
                case 2:
                    ddlPeriodType.SelectedIndex = 1;
                    break;
                case 4:
                    ddlPeriodType.SelectedIndex = 2;
                    break;
                case 8:
                    ddlPeriodType.SelectedIndex = 3;
                    break;
                default:
                    Logger.ERROR("Некорректный тип периода");
                    break;
            }            

            // Only the year is taken from the start and end dates; the month or quarter comes from
            // the period numbers below.
            wneBeginYear.Value = Convert.ToDateTime(m_sel.start_period_date).Year;
            wneEndYear.Value = Convert.ToDateTime(m_sel.end_period_date).Year;

            int startPeriodType = Convert.ToInt32(m_sel.start_period_type);
            int endPeriodType = Convert.ToInt32(m_sel.end_period_type);
            int startPeriod = Convert.ToInt32(m_sel.start_period_number);
            int endPeriod = Convert.ToInt32(m_sel.end_period_number);

            // The month lists must be rebuilt for the stored types before their indexes are set,
            // because the index refers to the items built there.
            PreparePeriodtypeLists(startPeriodType, endPeriodType);
 
            // Period numbers are 1-based and the list indexes 0-based. With month type 4, start
            // number 3 selects index 2, March. With type 8 the index counts across the combined
            // year, quarter and month items.
            ddlBeginMonth.SelectedIndex = startPeriod-1;
            ddlEndMonth.SelectedIndex = endPeriod-1;
            
        }

        #region Web Form Designer generated code
        /// <summary>
        /// The handler is wired before base.OnInit, so it is in place before view state and post
        /// data are processed.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ddlPeriodType.SelectedIndexChanged += new System.EventHandler(this.ddlPeriodType_SelectedIndexChanged);
        }
        #endregion
        
        /// <summary>
        /// Both month lists are rebuilt for the chosen period kind. Index 0 to 3 maps to type 1, 2,
        /// 4 or 8, and the same type is used for start and end.
        /// </summary>
        protected void ddlPeriodType_SelectedIndexChanged(object sender, System.EventArgs e) {
            
            switch (ddlPeriodType.SelectedIndex) {
                case 0:
                    PreparePeriodtypeLists(1, 1);
                    break;
                case 1:
                    PreparePeriodtypeLists(2,2);
                    break;
                case 2:
                    PreparePeriodtypeLists(4,4);
                    break;
                case 3:
                    PreparePeriodtypeLists(8,8);
                    break;
                default:
                    Logger.ERROR("Выбран ошибочный тип периода");
                    break;
            }
        }

        /// <summary>
        /// Формируем выпадающие списки месяцев начала и конца перода
        /// </summary>
        /// <param name="startPeriodType">Тип периода начала</param>
        /// <param name="endPeriodType">Тип периода конца</param>
        private void PreparePeriodtypeLists(int startPeriodType, int endPeriodType){

            // Clearing first lets the lists be rebuilt whenever the period type changes. Type 8
            // gives 17 items (year, four quarters, twelve months); 1 gives only the year; 2 gives
            // the quarters; 4 gives the months. Any other value leaves a list empty.
            ddlBeginMonth.Items.Clear();
            ddlEndMonth.Items.Clear();

            // The start and end lists are built independently, so they can show different period
            // kinds.
            if(startPeriodType == 8 || startPeriodType == 1) {
                ddlBeginMonth.Items.Add(new ListItem("Год","Year"));
            }

            if (startPeriodType == 8 || startPeriodType == 2) {
                ddlBeginMonth.Items.Add(new ListItem("1 квартал", "1"));
                ddlBeginMonth.Items.Add(new ListItem("2 квартал", "2"));
                ddlBeginMonth.Items.Add(new ListItem("3 квартал", "3"));
                ddlBeginMonth.Items.Add(new ListItem("4 квартал", "4"));
            }
                
            if (startPeriodType == 8 || startPeriodType == 4) {
                ddlBeginMonth.Items.Add(new ListItem("Январь", "Jan"));
                ddlBeginMonth.Items.Add(new ListItem("Февраль", "Feb"));
                ddlBeginMonth.Items.Add(new ListItem("Март", "Mar"));
                ddlBeginMonth.Items.Add(new ListItem("Апрель", "Apr"));
                ddlBeginMonth.Items.Add(new ListItem("Май", "May"));
                ddlBeginMonth.Items.Add(new ListItem("Июнь", "Jun"));
                ddlBeginMonth.Items.Add(new ListItem("Июль", "Jul"));
                ddlBeginMonth.Items.Add(new ListItem("Август", "Aug"));
                ddlBeginMonth.Items.Add(new ListItem("Сентябрь", "Sep"));
                ddlBeginMonth.Items.Add(new ListItem("Октябрь", "Oct"));
                ddlBeginMonth.Items.Add(new ListItem("Ноябрь", "Nov"));
                ddlBeginMonth.Items.Add(new ListItem("Декабрь", "Dec"));
            }
            
            if(endPeriodType == 8 || endPeriodType == 1) {
                ddlEndMonth.Items.Add(new ListItem("Год","Year"));
            }

            if(endPeriodType == 8 || endPeriodType == 2) {
                ddlEndMonth.Items.Add(new ListItem("1 квартал", "1"));
                ddlEndMonth.Items.Add(new ListItem("2 квартал", "2"));
                ddlEndMonth.Items.Add(new ListItem("3 квартал", "3"));
                ddlEndMonth.Items.Add(new ListItem("4 квартал", "4"));
            }
                
            if(endPeriodType == 8 || endPeriodType == 4) {
                ddlEndMonth.Items.Add(new ListItem("Январь", "Jan"));
                ddlEndMonth.Items.Add(new ListItem("Февраль", "Feb"));
                ddlEndMonth.Items.Add(new ListItem("Март", "Mar"));
                ddlEndMonth.Items.Add(new ListItem("Апрель", "Apr"));
                ddlEndMonth.Items.Add(new ListItem("Май", "May"));
                ddlEndMonth.Items.Add(new ListItem("Июнь", "Jun"));
                ddlEndMonth.Items.Add(new ListItem("Июль", "Jul"));
                ddlEndMonth.Items.Add(new ListItem("Август", "Aug"));
                ddlEndMonth.Items.Add(new ListItem("Сентябрь", "Sep"));
                ddlEndMonth.Items.Add(new ListItem("Октябрь", "Oct"));
                ddlEndMonth.Items.Add(new ListItem("Ноябрь", "Nov"));
                ddlEndMonth.Items.Add(new ListItem("Декабрь", "Dec"));
            }
        }

        /// <summary>
        /// Applies the same behaviour, look and column set-up to one of the three feature grids. It
        /// requires the grid to be bound already, since it finds the name, visible, itog, formula
        /// and condition columns by key.
        /// </summary>
        private void InitUltraWebGrid(UltraWebGrid uwg) {
            
            // XML browser mode makes the grid talk to the server through XmlHttp requests, which
            // the two client response handlers below process.
            uwg.Browser = BrowserLevel.Xml;
            uwg.DisplayLayout.SelectTypeColDefault = SelectType.NotSet;
            uwg.DisplayLayout.SelectTypeRowDefault = SelectType.Single;
            uwg.DisplayLayout.AllowColumnMovingDefault = AllowColumnMoving.None;
            uwg.DisplayLayout.CellClickActionDefault = CellClickAction.CellSelect;
            // Add, delete and update are allowed for the grid as a whole. The name and condition
            // columns are locked again below, leaving only the checkbox columns editable.
            uwg.DisplayLayout.AllowAddNewDefault = AllowAddNew.Yes;
            uwg.DisplayLayout.AllowDeleteDefault = AllowDelete.Yes;
            uwg.DisplayLayout.AllowUpdateDefault = AllowUpdate.Yes;
            uwg.DisplayLayout.AllowSortingDefault = AllowSorting.OnClient;
            uwg.DisplayLayout.HeaderClickActionDefault = HeaderClickAction.SortMulti;
            uwg.DisplayLayout.TableLayout = TableLayout.Fixed;
            uwg.DisplayLayout.AllowColSizingDefault = AllowSizing.Free;
            
            uwg.DisplayLayout.SelectedRowStyleDefault.Font.Bold = true;
            uwg.DisplayLayout.SelectedRowStyleDefault.ForeColor = Color.Black;
            uwg.DisplayLayout.RowSelectorStyleDefault.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;
            uwg.DisplayLayout.RowSelectorStyleDefault.Padding.Left = new Unit(0);

            uwg.DisplayLayout.JavaScriptFileName = "ks_scripts/ig/ig_WebGrid.js"; 
            uwg.DisplayLayout.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js"; 
            
            uwg.DisplayLayout.ClientSideEvents.AfterXmlHttpResponseProcessed = "DocList_AfterXmlHttpResponseProcessed";
            uwg.DisplayLayout.ClientSideEvents.XmlHTTPResponseHandler = "Grid_XmlHTTPResponseHandler";
            
            // Double-clicking a row runs the client-side ShowAllConditions function.
            uwg.DisplayLayout.ClientSideEvents.DblClickHandler = "ShowAllConditions";
            
            uwg.DisplayLayout.BorderCollapseDefault = BorderCollapse.Collapse;
            uwg.DisplayLayout.GridLinesDefault = UltraGridLines.Both;
           
            // One 8-point Verdana font is applied to the grid, its frame, its headers and its
            // rows.
            FontUnit tmpfu = FontUnit.Point(8);
            uwg.Font.Size = tmpfu;
            uwg.Font.Name = "Verdana";
            uwg.DisplayLayout.FrameStyle.Font.Size = tmpfu;
            uwg.DisplayLayout.FrameStyle.Font.Name = "Verdana";
            uwg.DisplayLayout.HeaderStyleDefault.Font.Size = tmpfu;
            uwg.DisplayLayout.HeaderStyleDefault.Font.Name = "Verdana";
            uwg.DisplayLayout.RowStyleDefault.Font.Size = tmpfu;
            uwg.DisplayLayout.RowStyleDefault.Font.Name = "Verdana";
            
            //Размеры
            uwg.Columns.FromKey("name").Width = Unit.Pixel(440);
            // Only four columns get fixed widths; the rest keep the grid defaults.
            uwg.Columns.FromKey("visible").Width = Unit.Pixel(80);
            uwg.Columns.FromKey("itog").Width = Unit.Pixel(50);
            uwg.Columns.FromKey("condition").Width = Unit.Pixel(120);
            
            //Дополнительные параметры
            uwg.Columns.FromKey("name").AllowUpdate = AllowUpdate.No;
            // Names are wrapped because they can be long "column|table|form" strings built for
            // column features.
            uwg.Columns.FromKey("name").CellStyle.Wrap = true;

            uwg.Columns.FromKey("visible").Type = ColumnType.CheckBox;
            uwg.Columns.FromKey("visible").AllowUpdate = AllowUpdate.Yes;
            uwg.Columns.FromKey("visible").CellStyle.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;

            uwg.Columns.FromKey("itog").Type = ColumnType.CheckBox;
            uwg.Columns.FromKey("itog").AllowUpdate = AllowUpdate.Yes;
            uwg.Columns.FromKey("itog").CellStyle.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;
            
            // The formula column is set up as a checkbox but stays hidden in all three grids.
            uwg.Columns.FromKey("formula").Hidden = true;
            uwg.Columns.FromKey("formula").Type = ColumnType.CheckBox;
            uwg.Columns.FromKey("formula").AllowUpdate = AllowUpdate.Yes;
            uwg.Columns.FromKey("formula").CellStyle.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;
            
            uwg.Columns.FromKey("condition").AllowUpdate = AllowUpdate.No;
            uwg.Columns.FromKey("condition").CellStyle.Wrap = true;
            uwg.Columns.FromKey("condition").CellStyle.CssClass = "igg_Item";

            // The fixed 700-pixel total width applies to every grid set up here.
            uwg.Width = Unit.Pixel(700);
        }
        
        /// <summary>
        /// Registers the controls, by client ID, whose requests refresh the asynchronous panels:
        /// button and tree requests refresh the rows panel, and requests from the row and column
        /// grids refresh the available-features panel.
        /// </summary>
        private void SetWARPTriggers() {
            warpAPRows.AddLinkedRequestTrigger("btRowAdd");
            warpAPRows.AddLinkedRequestTrigger("btRowUp");
            warpAPRows.AddLinkedRequestTrigger("btRowDown");
            warpAPRows.AddLinkedRequestTrigger("btRowDelete");
            warpAPRows.AddLinkedRequestTrigger("btColAdd");
            warpAPRows.AddLinkedRequestTrigger("btColUp");
            warpAPRows.AddLinkedRequestTrigger("btColDown");
            warpAPRows.AddLinkedRequestTrigger("btColDelete");
            warpAPRows.AddLinkedRequestTrigger("uwTree");
            warpAP.AddLinkedRequestTrigger("uwgAPRows");
            warpAP.AddLinkedRequestTrigger("uwgAPCols");
        }
        
        /// <summary>
        /// Rebuilds the whole tree from the cached selection, checks its stored columns again and
        /// then marks the selection as no longer needing a refresh. UpdateSelection sets the flag
        /// back to true.
        /// </summary>
        protected void btRefreshTree_Click(object sender, Infragistics.WebUI.WebDataInput.ButtonEventArgs e) {

            DynSelection dynsel = WSCache.Get("DynamicSelection") as DynSelection;

            // Clearing first avoids adding the root nodes a second time on top of those kept in
            // view state.
            uwTree.Nodes.Clear();
            TreeFill(null, uwTree);
            SetChecks(dynsel);
            uwTree.ExpandAll();

            // The flag is changed only when a selection is cached, but the cache entry is written
            // back in either case.
            if (dynsel != null){
                dynsel.NeedToUpdate = false;
            }
            Logger.DEBUG("sel.NeedToUpdate = false(btRefreshTree_Click)");
            WSCache.Set(dynsel, "DynamicSelection");
        }

        /// <summary>
        /// Saves the edited selection through DynSelection.Save and returns its result text. The
        /// selection comes from WSCache, because an Ajax call runs on a new page instance where
        /// m_sel is unset.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string SaveSelection(string name, string comment, int periodType, 
            int startPeriodNumber, string startPeriodDate, int endPeriodNumber, string endPeriodDate,
            int startPeriodType, int endPeriodType, int status, string links, string ap) {
            try {
                // m_sel is set here because other members of this instance read it, and the
                // updated object is cached again after saving.
                m_sel = WSCache.Get("DynamicSelection") as DynSelection;
                if (m_sel != null) {
                    string res = m_sel.Save(name, comment, periodType, startPeriodNumber, startPeriodDate,
                        endPeriodNumber, endPeriodDate, startPeriodType, endPeriodType, status, links, ap);
                    WSCache.Set(m_sel, "DynamicSelection");
                    Logger.INFO("Выборка сохранена успешно");
                    return res;
                }
                else
                    return "Нет выборки";
            }
            catch (Exception ex) {
                // Errors come back as text instead of exceptions, with single quotes removed from
                // the message.
                return ex.Message.Replace("'", "");
            }
        }
        
        /// <summary>
        /// Builds an Excel report from the selection's print result and returns the download URL.
        /// It returns "NODATA" when the data has fewer than four tables, "ERR" on any exception,
        /// and null when no selection is cached.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string PrintSelection(string name, string comment, int periodType, 
            int startPeriodNumber, string startPeriodDate, int endPeriodNumber, string endPeriodDate,
            int startPeriodType, int endPeriodType, int status, string links, string ap) {
                
            try {
                // Assigning m_sel matters because BuildSelectionSheet reads AdvancedSettings
                // through it.
                m_sel = WSCache.Get("DynamicSelection") as DynSelection;
                if (m_sel != null) {
                
                    // Print returns two datasets: the report data first, then the description
                    // parameters used for the optional header block.
                    List<DataSet> list  = m_sel.Print(name, comment, periodType, 
                        startPeriodNumber, startPeriodDate, endPeriodNumber, endPeriodDate,
                        startPeriodType, endPeriodType, status, links, ap);
                    
                    DataSet ds = list[0];
                    DataSet dsDes = list[1];
                    
                    // Записать в файл
                    if (ds == null || ds.Tables.Count < 4)
                        return "NODATA";
                    
                    // Defaults are kept if the first table lacks the size columns. colNum is the
                    // number of top header rows, colSet the number of value columns and col_lists
                    // the number of column pages; the row values work the same way for the left
                    // side.
                    int colNum = 0;
                    int colSet = 1;
                    int colPages = 0;
                    
                    int rowNum = 0;
                    int rowSet = 1;
                    int rowPages = 0;
                    
                    // Column sizes and row sizes are read in separate try blocks, so a failure in
                    // one group keeps its defaults and does not stop the other.
                    try {
                        colNum = Convert.ToInt32(ds.Tables[0].Rows[0]["col_num"]); 
                        colSet = Convert.ToInt32(ds.Tables[0].Rows[0]["col_set"]);
                        colPages = Convert.ToInt32(ds.Tables[0].Rows[0]["col_lists"]);
                    }
                    catch (Exception ex) {
                        Logger.ERROR("DS exception: " + ex.Message);
                    }
                    
                    try {
                        rowNum = Convert.ToInt32(ds.Tables[0].Rows[0]["row_num"]); 
                        rowSet = Convert.ToInt32(ds.Tables[0].Rows[0]["row_set"]);
                        rowPages = Convert.ToInt32(ds.Tables[0].Rows[0]["row_lists"]);
                    }
                    catch (Exception ex) {
                        Logger.ERROR("DS exception: " + ex.Message);
                    }
                    
                    // Files go into a per-session folder, TempFolder\selection\<SessionID>, which
                    // is created on first use.
                    System.IO.DirectoryInfo di = 
                        new DirectoryInfo(UserID.TempFolder + @"\selection\" + 
                        Session.SessionID);
                        
                    if (!di.Exists)
                        di.Create();
                    
                    // The same timestamp is used for the file name and the full path, so the URL
                    // returned below points to the saved file.
                    DateTime dt = DateTime.Now;
                    string filename = ((DateTime)dt).Ticks + ".xls";
                    
                    string fullpath = di.FullName + @"\" + 
                        ((DateTime)dt).Ticks + ".xls";
                    
                    Infragistics.Documents.Excel.Workbook wb = 
                        new Workbook();
                    
                    DataTable dtUpHeader = new DataTable();
                    DataTable dtLeftHeader = new DataTable();

                    // With four tables there is one header table. It becomes the left header when
                    // there are no top header rows (colNum 0); otherwise it becomes the top header
                    // when rowNum is 0. Tables 2 and 3 hold the values and the colour ranges.
                    if (ds.Tables.Count == 4) {
                        if (colNum == 0)
                            dtLeftHeader = ds.Tables[1];
                        else
                            if (rowNum == 0)
                                dtUpHeader = ds.Tables[1];
                        DataTable dtValues = ds.Tables[2];
                        DataTable dtColors = ds.Tables[3];
                        
                        Worksheet ws = wb.Worksheets.Add("Лист1");
                        BuildSelectionSheet(dsDes, ws, colNum, colSet, rowNum, rowSet, 
                            dtUpHeader, dtLeftHeader, dtValues, dtColors);
                        
                    }
                    else if (ds.Tables.Count == 5) {
                        // With five tables both headers are present, followed by the values and
                        // the colour ranges.
                        dtUpHeader = ds.Tables[1];
                        dtLeftHeader = ds.Tables[2];
                        DataTable dtValues = ds.Tables[3];
                        DataTable dtColors = ds.Tables[4];
                        
                        Worksheet ws = wb.Worksheets.Add("Лист1");
                        BuildSelectionSheet(dsDes, ws, colNum, colSet, rowNum, rowSet, 
                            dtUpHeader, dtLeftHeader, dtValues, dtColors);
                     
                    }
                    else if (ds.Tables.Count == rowPages+colPages+rowPages*colPages+2) {
                        
                        // Paged data holds one parameter table, colPages top headers, rowPages
                        // left headers, rowPages×colPages value tables and one colour table. With
                        // rowPages 2 and colPages 3 that is 2+3+6+2 = 13 tables, and one sheet is
                        // produced per value table.
                        int worksheetcounter = 1;
                        
                        for (int lscounter = 0; lscounter < colPages; lscounter++) {
                            
                            for (int psCounter = 0; psCounter < rowPages; psCounter++) {
                                
                                // Top header tables start at index 1, and left header tables
                                // follow after all colPages of them.
                                dtUpHeader = ds.Tables[lscounter+1];
                                dtLeftHeader = ds.Tables[psCounter+1+colPages];
                                // Value tables are stored row page by row page. For row page 1 and
                                // column page 2 with 2 row pages and 3 column pages, the index is
                                // 1+2+3+1×3+2 = 11, and the colour table at index 12 is shared by
                                // all sheets.
                                DataTable dtValues = ds.Tables[1+rowPages+colPages+psCounter*colPages+lscounter];
                                DataTable dtColors = ds.Tables[ds.Tables.Count - 1];
                                
                                // Sheets are numbered in creation order: column page in the outer
                                // loop, row page in the inner loop.
                                Worksheet curws = wb.Worksheets.Add("Лист" + worksheetcounter++);
                                // Every page but the last gets 251 value columns and 10000 value
                                // rows. The last column page gets (colSet−1)%251+1, so 600 columns
                                // split into 251, 251 and 98. The last row page gets rowSet%10000,
                                // so 25000 rows split into 10000, 10000 and 5000.
                                BuildSelectionSheet(dsDes, curws, colNum, (lscounter < colPages-1)?251:(colSet-1)%251+1, rowNum, 
                                    (psCounter < rowPages-1)?10000:rowSet%10000, dtUpHeader, dtLeftHeader, dtValues, dtColors);
                            }
                        }
                    }
                    else
                        throw new Exception(String.Format("Некорректный формат данных: tc={0};row_lists={1};col_lists={2}",
                            ds.Tables.Count, rowPages, colPages));
                    
                    // The workbook is written to disk, and the client is given a URL under
                    // TEMP/selection/<SessionID> that points to the same file name.
                    wb.Save(fullpath);
                    
                    string fullurl = UserID.GetUID().RealServerAddress + "TEMP/selection/" + Session.SessionID + "/" + filename;
                    
                    return fullurl;
                } //m_sel
            }
            catch (Exception ex) {
                // Any failure, including an unexpected table count, is logged and reported to the
                // caller only as "ERR".
                Logger.ERROR("Dynamic selection PrintSelection error: " + ex.Message);
                return "ERR";
            }
            
            // Reached only when no selection is cached.
            return null;
        }
        
        /// <summary>
        /// Writes one worksheet: an optional parameter block at the top, then colNum top header
        /// rows, then rowSet value rows. The first rowNum columns hold the left header, and value
        /// columns start after them. jsd counts the rows taken by the parameter block and shifts
        /// everything below it down.
        /// </summary>
        private void BuildSelectionSheet(DataSet dsParameters, Worksheet ws, int colNum, int colSet, int rowNum, int rowSet, 
            DataTable dtUpHeader, DataTable dtLeftHeader, DataTable dtValues, DataTable dtColors) {
            // Добавляем шапку и левую колонку описания (если? есть)
            int jsd = 0;
            
            // The block is printed when bit 0x8 is set in the first '|'-separated field of the
            // selection's AdvancedSettings. A first field of "9" sets it (9 & 8 = 8); a
            // non-numeric field makes int.Parse throw.
            if ((int.Parse(m_sel.AdvancedSettings.Split('|')[0]) & 0x8) == 0x8) {
                DataTable dtPar = dsParameters.Tables[0];

                // Only the keys that exist as columns in the parameters table are printed, as a
                // label cell and a wrapped value cell from its first row.
                Hashtable displayed = new Hashtable() {
                    {"caption", "Наименование:"},
                    {"author", "Владелец:"},
                    {"DTime", "Дата:"},
                    {"ListForms", "Формы:"},
                    {"ListPeriods", "Периоды:"},
                    {"ListRows", "В строках:"},
                    {"ListCols", "В столбцах:"},
                    {"Nastr", "Настройки:"}
                };

                // Rows come out in Hashtable enumeration order, which need not match the order the
                // entries are listed in.
                foreach (DictionaryEntry de in displayed.Cast<DictionaryEntry>().Where(parameter => dtPar.Columns.Contains((string)parameter.Key))) {
                    ws.Rows[jsd].Cells[0].Value = de.Value;
                    ws.Rows[jsd].Cells[1].Value = dtPar.Rows[0][(string)de.Key];
                    ws.Rows[jsd].Cells[1].CellFormat.WrapText = ExcelDefaultableBoolean.True;
                    jsd++;
                }
            }
            
            
            // Holds, for each value column, the longest cell text plus 4, used later for
            // auto-sizing.
            int[] lll = new int[colSet];
            
            for (int i = 0; i < rowSet; i++) {
                for (int j = 0; j < colSet; j++) {
                    // Dots are turned into commas so that values parse under ru-RU. "1234.5"
                    // becomes "1234,5" and is written as the number 1234.5.
                    string tmps = Convert.ToString(dtValues.Rows[i][j]);
                    tmps = tmps.Replace('.', ',');
                    double tmpd;
                    // Text that does not parse as a number is not written to the sheet, although
                    // it still counts toward the column width.
                    bool isdouble = double.TryParse(tmps, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, new System.Globalization.CultureInfo("ru-RU"), out tmpd);
                    if (isdouble) {
                        ws.Rows[i + colNum + jsd].Cells[j+rowNum].Value = tmpd;
                        ws.Rows[i + colNum + jsd].Cells[j+rowNum].CellFormat.FormatString = "#,##0.00";
                    }
                    
                    // Подбор размеров
                    if (tmps.Length + 4 > lll[j])
                        lll[j] = tmps.Length + 4;
                }
            }
            
            // Auto-sizing is on only when the app setting is exactly "true"; a missing setting or
            // any other value gives a fixed width of 20 characters.
            bool autoSizeColumns = string.Equals(
                System.Configuration.ConfigurationManager.AppSettings["autoSizeSelectionColumns"],
                "true");
            
            // Column widths are set inside the header loop, so with no top header rows (colNum 0)
            // the value columns keep their default width.
            for (int i = 0; i < colNum; i++) {
                
                // The whole header row is made bold, and each header cell is wrapped and centred.
                ws.Rows[i+jsd].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                
                for (int j = 0; j < colSet; j++) {
                    ws.Rows[i + jsd].Cells[j+rowNum].Value = dtUpHeader.Rows[i][j];
                    ws.Rows[i + jsd].Cells[j+rowNum].CellFormat.WrapText = ExcelDefaultableBoolean.True;
                    ws.Rows[i + jsd].Cells[j+rowNum].CellFormat.Alignment = HorizontalCellAlignment.Center;
                    ws.Rows[i + jsd].Cells[j+rowNum].CellFormat.VerticalAlignment = VerticalCellAlignment.Center;
                    
                    // Подбор размеров
                    if (autoSizeColumns) {
                        // The width is the longest text plus 5, held between 5 and 30 characters,
                        // in Excel's units of 1/256 character. Longest text "1234,5" gives 6+4+1 =
                        // 11 characters, or 2816 units.
                        int lal = lll[j] + 1; 
                        
                        if (lal > 30)
                            lal = 30;
                        else if (lal < 5)
                            lal = 5;
                        
                        ws.Columns[j+rowNum].Width = lal * 256;
                    }
                    else
                        ws.Columns[j+rowNum].Width = 20 * 256;
                }
            }
            
            // Left header cells sit on the same rows as their values, below the top header. Their
            // columns are bold and 20 characters wide.
            for (int i = 0; i < rowSet; i++){
                for (int j = 0; j < rowNum; j++) {
                    ws.Rows[i + colNum + jsd].Cells[j].Value = dtLeftHeader.Rows[i][j];
                    ws.Rows[i + colNum + jsd].Cells[j].CellFormat.WrapText = ExcelDefaultableBoolean.True;
                    ws.Columns[j].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                    ws.Columns[j].Width = 20 * 256;
                }
            }
                        
            // Each colour row gives a 1-based, inclusive block (BR to ER, BC to EC) in sheet
            // coordinates that include the headers. Only the parameter block offset is added. BR
            // 2, ER 3, BC 1, EC 2 fills rows 1 and 2 and columns 0 and 1, below jsd.
            foreach (DataRow dr in dtColors.Rows) {
                // The (int) casts unbox the values, so these four columns must hold Int32 values.
                for (int i = (int)dr["BR"] - 1; i < (int)dr["ER"]; i++) {
                    for (int j = (int)dr["BC"] - 1; j < (int)dr["EC"]; j++) {
                        ws.Rows[i + jsd].Cells[j].CellFormat.FillPattern = FillPatternStyle.Solid;
                        ws.Rows[i + jsd].Cells[j].CellFormat.FillPatternBackgroundColor = Color.LightGreen;
                        ws.Rows[i + jsd].Cells[j].CellFormat.FillPatternForegroundColor = Color.LightGreen;
                    }
                }
            }

        }

        /// <summary>
        /// Returns the cached selection's advanced settings string, an empty string when nothing is
        /// cached, or "ERROR" when reading the property throws.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string LoadAdvancedSettings() {
            string s = "";
            DynSelection dynsel = WSCache.Get("DynamicSelection") as DynSelection;
            if (dynsel != null) {
                try {
                    s = dynsel.AdvancedSettings;
                }
                catch (Exception) {
                    s = "ERROR";
                }
            }
            
            return s;
        }

        /// <summary>
        /// Stores the settings string on the cached selection; BuildSelectionSheet later reads its
        /// first field. "OK" is returned even when no selection is cached.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string SaveAdvancedSettings(string advancedSettings) {
            DynSelection dynsel = WSCache.Get("DynamicSelection") as DynSelection;
            if (dynsel != null) {
                dynsel.AdvancedSettings = advancedSettings;
                WSCache.Set(dynsel, "DynamicSelection");
            }
            return "OK";
        }

        /// <summary>
        /// Copies the header fields from the client into the cached selection, numbers stored as
        /// strings, and sets NeedToUpdate. btRefreshTree_Click clears the flag again after
        /// rebuilding the tree.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string UpdateSelection(string name, string comment, int periodType, 
                                        int startPeriodNumber, string startPeriodDate, 
                                        int endPeriodNumber, string endPeriodDate,
                                        int startPeriodType, int endPeriodType, 
                                        int status, string links) {
            
            DynSelection dynsel = WSCache.Get("DynamicSelection") as DynSelection;
            
            if (dynsel != null) {
                
                dynsel.name = name;
                dynsel.comments = comment;
                dynsel.period_type = periodType.ToString();
                dynsel.start_period_number = startPeriodNumber.ToString();
                dynsel.start_period_date = startPeriodDate;
                dynsel.end_period_date = endPeriodDate;
                dynsel.end_period_number = endPeriodNumber.ToString();
                dynsel.start_period_type = startPeriodType.ToString();
                dynsel.end_period_type = endPeriodType.ToString();
                dynsel.status = status.ToString();
                // Setting the flag marks that the tree and the stored state no longer match; it is
                // reset only by the tree refresh.
                dynsel.NeedToUpdate = true;
            }
            Logger.DEBUG("sel.NeedToUpdate = true");
            WSCache.Set(dynsel, "DynamicSelection");
            return "OK";
        }
        
        /// <summary>
        /// Replaces all filter rows of one analytic feature with the rows of the cached table
        /// "dynselFilterTable_&lt;rn&gt;" and returns their display names joined with ", ",
        /// trailing separator included. Two rows named "A" and "B" give "A, B, ". When that table
        /// is missing, the feature's filters are only removed.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string UpdateFilters(string apCode, string type, int rn) {
            
            DynSelection dynsel = WSCache.Get("DynamicSelection") as DynSelection;

            DataTable dt = WSCache.Get(String.Format("dynselFilterTable_{0}", rn)) as DataTable;
            
            string names = "";
            if (dynsel != null) {
                // Сначала удаляем все данные
                for(int i = dynsel.Filters.Rows.Count - 1; i >= 0; i--) {
                    
                    // The loop runs backwards because Delete removes newly added rows at once,
                    // which shifts the rows after them.
                    DataRow dr = dynsel.Filters.Rows[i];
                   
                    if((string)dr["code_ap"] == apCode)
                        dr.Delete();
                }
                // AcceptChanges removes the rows that are only marked deleted, so the rows added
                // below are the only ones left for this feature.
                dynsel.Filters.AcceptChanges();
                
                if(dt != null){
                    
                    foreach(DataRow dr in dt.Rows) {
                        
                        // For attribute features (type "2") the code column is used; otherwise the
                        // name column is used.
                        string col_code = (type == "2") ? dr["code"].ToString() : dr["name"].ToString();

                        // Only the PERIOD feature carries a period type, number and date. Other
                        // features get "0", "0" and an empty date.
                        string buhgod = (apCode == "PERIOD") ?dr["period_type"].ToString() : "0";
                        string ppp = (apCode == "PERIOD") ?dr["period_number"].ToString() : "0";
                        string pdd = (apCode == "PERIOD") ?dr["period_date"].ToString() : "";
                        string com3 = (apCode != "PERIOD") ? dr["code"].ToString() : dr["name"].ToString();
                        string outcode = null;
                        // Department features use the outcode column as the value and list the
                        // code as the display name. Every other feature lists com3.
                        if (apCode == "DEP" || apCode == "NAME_DEP") {
                            outcode = dr["code"].ToString();
                            com3 = dr["outcode"].ToString();
                            names += outcode.Trim() + ", ";
                        }
                        else
                            names += com3.Trim() + ", ";
                        // Values are added by position, so their order must follow the column
                        // order of the Filters table.
                        dynsel.Filters.Rows.Add(new object[] {apCode, type, outcode, col_code, com3, buhgod, ppp, pdd});
                    }
                        
                }
                
                WSCache.Set(dynsel, "DynamicSelection");
            }
            
            return names;
        }

        /// <summary>
        /// Removes every filter row of one feature from the cached selection. Object.Equals
        /// compares the stored value without a cast, so a null or non-string code_ap only fails to
        /// match and does not throw.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string ClearFilter(string apCode) {
            
            try {
                DynSelection dynsel = WSCache.Get("DynamicSelection") as DynSelection;

                if (dynsel != null) {
                    for (int i = dynsel.Filters.Rows.Count - 1; i >= 0; i--) {

                        DataRow dr = dynsel.Filters.Rows[i];

                        if (Object.Equals(dr["code_ap"], apCode))
                            dr.Delete();
                    }
                    dynsel.Filters.AcceptChanges();

                    WSCache.Set(dynsel, "DynamicSelection");
                }
                // "OK" is returned whether or not any rows were removed, or a selection was cached
                // at all; only exceptions give "ERR".
                return "OK";
            }
            catch (Exception ex) {
                Logger.ERROR("ClearFilters error: " + ex.Message);
                return "ERR";
            }
        }
        
        /// <summary>
        /// Lists the current user's save points from a database view as "name|link@" pairs with a
        /// trailing "@", for example "First|1@Second|2@". It returns an empty string when there are
        /// no rows and "ERROR" on any failure.
        /// </summary>
        [AjaxPro.AjaxMethod()]
        public string GetSavePoints() {
            string ret = "";
            try {
                
                string sql = String.Format("select * from RT_VIEW_WEB_SAVE_POINT_BY_USER");
                DataSet ds = SQLCommon.ExecuteDataSet(sql);
                
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++) {
                    DataRow dr = ds.Tables[0].Rows[i];
                    ret += dr["name"] + "|" + dr["link"] + "@";
                }
            }
            catch (Exception) {
                ret = "ERROR";
            }
            return ret;
        }
    }
}
