// Stand-in for Infragistics NetAdvantage ASP.NET UltraWebGrid (Infragistics.WebUI.UltraWebGrid) and its
// UltraWebGridExcelExporter: binds a DataTable/DataSet/DataView into columns, rows and cells, raises
// InitializeDataSource/InitializeLayout/InitializeRow/UpdateRow/PageIndexChanged, renders a plain HTML
// table (check boxes and text inputs for editable cells, a row for new data, pager links) and reads the
// posted values back. Written from the callers in this repository.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Infragistics.Documents.Excel;
using Style = Infragistics.WebUI.Shared.Style;

namespace Infragistics.WebUI.UltraWebGrid
{
    /// <summary>
    /// Data flows from DataBind, which builds columns and rows from the first table or view,
    /// through RenderContents, which writes only the current page plus a hidden from-to range, to
    /// LoadPostData, which compares the posted inputs for that range with the cells and queues
    /// changed or added rows for UpdateRow. SaveViewState and LoadViewState carry columns, cell
    /// values and paging between requests, so the rows exist again before posted data is read.
    /// Unlike the real UltraWebGrid, which builds its grid through its own client script, this one
    /// emits static markup and creates postback links only for paging.
    /// </summary>
    public enum AllowAddNew { NotSet, Yes, No }
    public enum AllowColumnMoving { NotSet, None, OnClient, OnServer }
    public enum AllowDelete { NotSet, Yes, No }
    public enum AllowEditing { NotSet, Yes, No }
    public enum AllowSizing { NotSet, Fixed, Free }
    public enum AllowSorting { NotSet, No, Yes, OnClient, OnServer }
    public enum AllowUpdate { NotSet, Yes, No }
    public enum BorderCollapse { NotSet, Collapse }
    public enum BrowserLevel { Auto, Xml }
    public enum CellClickAction { NotSet, EditAndSelectText, RowSelect, CellSelect }
    public enum ColumnType { NotSet, CheckBox, EditorControl }
    public enum DataChanged { Unchanged, Added, Modified }
    public enum HeaderClickAction { NotSet, Default, Select, SortMulti }
    public enum LoadOnDemand { NotSet, Manual, Xml }
    public enum PagerStyleMode { Normal, PrevNext }
    public enum RowNumbering { None, Continuous }
    public enum ScrollBar { Default, Always }
    public enum ScrollBarView { NotSet, Both }
    public enum SelectType { NotSet, Single }
    public enum TableLayout { NotSet, Auto, Fixed }
    public enum UltraGridLines { NotSet, Both }

    public class UltraGridEventArgs : EventArgs
    {
    }

    public class LayoutEventArgs : UltraGridEventArgs
    {
        public LayoutEventArgs(UltraGridLayout layout) { Layout = layout; }
        public UltraGridLayout Layout { get; private set; }
    }

    public class RowEventArgs : UltraGridEventArgs
    {
        public RowEventArgs(UltraGridRow row) { Row = row; }
        public UltraGridRow Row { get; private set; }
    }

    public class ClickEventArgs : RowEventArgs
    {
        public ClickEventArgs(UltraGridRow row) : base(row) { }
    }

    public class PageEventArgs : UltraGridEventArgs
    {
        public PageEventArgs(int newPageIndex) { NewPageIndex = newPageIndex; }
        public int NewPageIndex { get; private set; }
    }

    public delegate void InitializeDataSourceEventHandler(object sender, UltraGridEventArgs e);
    public delegate void InitializeLayoutEventHandler(object sender, LayoutEventArgs e);
    public delegate void InitializeRowEventHandler(object sender, RowEventArgs e);
    public delegate void UpdateRowEventHandler(object sender, RowEventArgs e);
    public delegate void ClickEventHandler(object sender, ClickEventArgs e);
    public delegate void PageIndexChangedEventHandler(object sender, PageEventArgs e);

    public class HeaderItem
    {
        public string Caption { get; set; }
        public bool Fixed { get; set; }
    }

    public class UltraGridColumn
    {
        private readonly HeaderItem header = new HeaderItem();
        private readonly Style cellStyle = new Style();

        public UltraGridColumn() { }

        public UltraGridColumn(string key)
        {
            Key = BaseColumnName = HeaderText = key;
        }

        public string Key { get; set; }
        public string BaseColumnName { get; set; }
        public HeaderItem Header { get { return header; } }
        public string HeaderText { get { return header.Caption; } set { header.Caption = value; } }
        public bool Hidden { get; set; }
        public Unit Width { get; set; }
        public ColumnType Type { get; set; }
        public AllowUpdate AllowUpdate { get; set; }
        public Style CellStyle { get { return cellStyle; } }
        /// <summary>
        /// EditorControlID is only stored: an EditorControl column renders as a text input or as
        /// plain text, while the real grid hosts the named editor control in its cells.
        /// </summary>
        public string EditorControlID { get; set; }
        public string DataType { get; set; }
        internal int Index;
    }

    public class ColumnsCollection : IEnumerable
    {
        private readonly UltraWebGrid grid;
        internal readonly List<UltraGridColumn> List = new List<UltraGridColumn>();

        internal ColumnsCollection(UltraWebGrid grid) { this.grid = grid; }

        public int Count { get { return List.Count; } }

        public UltraGridColumn this[int index] { get { return List[index]; } }

        // Ключи сравниваются без учёта регистра: имена колонок приходят из SQL
        public UltraGridColumn FromKey(string key)
        {
            return List.Find(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public UltraGridColumn Add(string key)
        {
            return Add(new UltraGridColumn(key));
        }

        internal UltraGridColumn Add(UltraGridColumn column)
        {
            column.Index = List.Count;
            List.Add(column);
            foreach (UltraGridRow row in grid.Rows)
                row.Cells.List.Add(new UltraGridCell(row, column, null));
            return column;
        }

        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    public class UltraGridCell
    {
        private string text;
        private Style style;

        internal UltraGridCell(UltraGridRow row, UltraGridColumn column, object value)
        {
            Row = row;
            Column = column;
            Value = value;
        }

        public UltraGridRow Row { get; private set; }
        public UltraGridColumn Column { get; private set; }

        public object Value
        {
            get { return data; }
            set { data = value; text = null; }
        }
        private object data;

        // Текст показывается как HTML; пока он не задан, это значение ячейки
        public string Text
        {
            get { return text ?? (data == null ? null : Convert.ToString(data)); }
            set { text = value; }
        }

        internal bool HasText { get { return text != null; } }
        public string TargetURL { get; set; }
        public Style Style { get { return style ?? (style = new Style()); } }
        public AllowEditing AllowEditing { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class CellsCollection : IEnumerable
    {
        internal readonly List<UltraGridCell> List = new List<UltraGridCell>();

        public UltraGridCell this[int index] { get { return List[index]; } }

        public UltraGridCell FromKey(string key)
        {
            return List.Find(c => string.Equals(c.Column.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    public class UltraGridRow
    {
        private readonly CellsCollection cells = new CellsCollection();
        private Style style;

        internal UltraGridRow(UltraWebGrid grid) { Grid = grid; }

        internal UltraWebGrid Grid { get; private set; }
        public CellsCollection Cells { get { return cells; } }
        public bool Hidden { get; set; }
        public DataChanged DataChanged { get; internal set; }
        public Style Style { get { return style ?? (style = new Style()); } }

        public void Activate()
        {
            Grid.ActiveRow = this;
        }
    }

    public class RowsCollection : IEnumerable
    {
        private readonly UltraWebGrid grid;
        internal readonly List<UltraGridRow> List = new List<UltraGridRow>();

        internal RowsCollection(UltraWebGrid grid) { this.grid = grid; }

        public int Count { get { return List.Count; } }

        public UltraGridRow this[int index] { get { return List[index]; } }

        // key: ключ строки, не хранится
        public UltraGridRow Add(string key)
        {
            return Add(new object[0]);
        }

        internal UltraGridRow Add(object[] values)
        {
            UltraGridRow row = new UltraGridRow(grid);
            foreach (UltraGridColumn c in grid.Columns)
                row.Cells.List.Add(new UltraGridCell(row, c, c.Index < values.Length ? values[c.Index] : null));
            List.Add(row);
            return row;
        }

        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    public class Pager
    {
        public Pager() { CurrentPageIndex = 1; }
        public bool AllowPaging { get; set; }
        public int PageSize { get; set; }
        // Номер страницы, с 1
        public int CurrentPageIndex { get; set; }
        public PagerStyleMode StyleMode { get; set; }
        public string PrevText { get; set; }
        public string NextText { get; set; }
    }

    /// <summary>
    /// These handler names are stored but never written to the page, whereas the real grid attaches
    /// them to its client-side events, so no script here reacts to row activation, cell updates,
    /// double clicks or keys.
    /// </summary>
    public class ClientSideEvents
    {
        public string AfterRowActivateHandler { get; set; }
        public string AfterXmlHttpResponseProcessed { get; set; }
        public string XmlHTTPResponseHandler { get; set; }
        public string DblClickHandler { get; set; }
        public string KeyDownHandler { get; set; }
        public string AfterCellUpdateHandler { get; set; }
    }

    /// <summary>
    /// No image is rendered from these URLs, unlike the real grid, which draws its row selector,
    /// sort, expand and new-row indicators from them.
    /// </summary>
    public class ImageUrls
    {
        public string ImageDirectory { get; set; }
        public string BlankImage { get; set; }
        public string CollapseImage { get; set; }
        public string CurrentEditRowImage { get; set; }
        public string CurrentRowImage { get; set; }
        public string ExpandImage { get; set; }
        public string FixedHeaderOffImage { get; set; }
        public string FixedHeaderOnImage { get; set; }
        public string GridCornerImage { get; set; }
        public string GroupByImage { get; set; }
        public string GroupDownArrow { get; set; }
        public string GroupUpArrow { get; set; }
        public string NewRowImage { get; set; }
        public string RowLabelBlankImage { get; set; }
        public string SortAscending { get; set; }
        public string SortDescending { get; set; }
        public string UnGroupByImage { get; set; }
    }

    /// <summary>
    /// Most of these settings are only stored. Of this layout, only Pager, FrameStyle,
    /// HeaderStyleDefault, RowStyleDefault, SelectedRowStyleDefault, AllowUpdateDefault,
    /// AllowAddNewDefault, ColWidthDefault, RowHeightDefault and AllowRowNumberingDefault affect
    /// output or posted data here. Fixed headers, sorting, header clicks, sizing, scroll bars and
    /// load on demand have no effect, whereas the real grid acts on them.
    /// </summary>
    public class UltraGridLayout
    {
        public UltraGridLayout()
        {
            HeaderStyleDefault = new Style(); FrameStyle = new Style(); RowStyleDefault = new Style();
            SelectedRowStyleDefault = new Style(); RowSelectorStyleDefault = new Style(); FixedCellStyleDefault = new Style();
            EditCellStyleDefault = new Style(); FooterStyleDefault = new Style();
            Pager = new Pager(); ClientSideEvents = new ClientSideEvents(); Images = new ImageUrls();
        }

        public Style HeaderStyleDefault { get; private set; }
        public Style FrameStyle { get; private set; }
        public Style RowStyleDefault { get; private set; }
        public Style SelectedRowStyleDefault { get; private set; }
        public Style RowSelectorStyleDefault { get; private set; }
        public Style FixedCellStyleDefault { get; private set; }
        public Style EditCellStyleDefault { get; private set; }
        public Style FooterStyleDefault { get; private set; }
        public Pager Pager { get; private set; }
        public ClientSideEvents ClientSideEvents { get; private set; }
        public ImageUrls Images { get; private set; }
        public bool UseFixedHeaders { get; set; }
        public SelectType SelectTypeColDefault { get; set; }
        public SelectType SelectTypeRowDefault { get; set; }
        public AllowColumnMoving AllowColumnMovingDefault { get; set; }
        public CellClickAction CellClickActionDefault { get; set; }
        public AllowAddNew AllowAddNewDefault { get; set; }
        public AllowDelete AllowDeleteDefault { get; set; }
        public AllowUpdate AllowUpdateDefault { get; set; }
        public AllowSorting AllowSortingDefault { get; set; }
        public HeaderClickAction HeaderClickActionDefault { get; set; }
        public TableLayout TableLayout { get; set; }
        public AllowSizing AllowColSizingDefault { get; set; }
        public AllowSizing RowSizingDefault { get; set; }
        public string JavaScriptFileName { get; set; }
        public string JavaScriptFileNameCommon { get; set; }
        public BorderCollapse BorderCollapseDefault { get; set; }
        public UltraGridLines GridLinesDefault { get; set; }
        public LoadOnDemand LoadOnDemand { get; set; }
        public ScrollBarView ScrollBarView { get; set; }
        public ScrollBar ScrollBar { get; set; }
        public int RowsRange { get; set; }
        public Unit ColWidthDefault { get; set; }
        public Unit RowHeightDefault { get; set; }
        public RowNumbering AllowRowNumberingDefault { get; set; }
    }

    public class UltraWebGrid : WebControl, IPostBackDataHandler, IPostBackEventHandler
    {
        private readonly ColumnsCollection columns;
        private readonly RowsCollection rows;
        private readonly UltraGridLayout layout = new UltraGridLayout();
        private readonly ImageUrls imageUrls = new ImageUrls();
        private readonly List<UltraGridRow> updated = new List<UltraGridRow>();
        private bool bound;

        public UltraWebGrid()
        {
            columns = new ColumnsCollection(this);
            rows = new RowsCollection(this);
        }

        public UltraWebGrid(string id) : this()
        {
            ID = id;
        }

        public object DataSource { get; set; }
        public ColumnsCollection Columns { get { return columns; } }
        public RowsCollection Rows { get { return rows; } }
        public UltraGridLayout DisplayLayout { get { return layout; } }
        public ImageUrls ImageUrls { get { return imageUrls; } }
        public BrowserLevel Browser { get; set; }
        public string JavaScriptFileName { get; set; }
        public string JavaScriptFileNameCommon { get; set; }
        internal UltraGridRow ActiveRow { get; set; }

        public event InitializeDataSourceEventHandler InitializeDataSource;
        public event InitializeLayoutEventHandler InitializeLayout;
        public event InitializeRowEventHandler InitializeRow;
        public event UpdateRowEventHandler UpdateRow;
        public event ClickEventHandler Click;
        public event PageIndexChangedEventHandler PageIndexChanged;

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        // Сначала InitializeDataSource (обработчик может задать DataSource), затем колонки, InitializeLayout, строки и InitializeRow
        public override void DataBind()
        {
            bound = true;
            if (InitializeDataSource != null)
                InitializeDataSource(this, new UltraGridEventArgs());
            base.DataBind();
            columns.List.Clear();
            rows.List.Clear();
            ActiveRow = null;
            object src = DataSource;
            DataSet ds = src as DataSet;
            if (ds != null)
                src = ds.Tables.Count > 0 ? ds.Tables[0] : null;
            DataView view = src is DataTable ? ((DataTable)src).DefaultView : src as DataView;
            if (view == null)
                return;
            foreach (DataColumn dc in view.Table.Columns)
            {
                UltraGridColumn col = columns.Add(dc.ColumnName);
                col.HeaderText = dc.Caption;
                col.DataType = dc.DataType.FullName;
                if (dc.DataType == typeof(bool))
                    col.Type = ColumnType.CheckBox;
            }
            if (InitializeLayout != null)
                InitializeLayout(this, new LayoutEventArgs(layout));
            foreach (DataRowView drv in view)
            {
                UltraGridRow row = rows.Add(drv.Row.ItemArray);
                if (InitializeRow != null)
                    InitializeRow(this, new RowEventArgs(row));
            }
        }

        // Грид, которому никто не дал данных, запрашивает их сам через InitializeDataSource
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (!bound && InitializeDataSource != null && columns.Count == 0)
                DataBind();
        }

        private int PageCount
        {
            get { return Paged ? Math.Max(1, (rows.Count + layout.Pager.PageSize - 1) / layout.Pager.PageSize) : 1; }
        }

        private bool Paged
        {
            get { return layout.Pager.AllowPaging && layout.Pager.PageSize > 0; }
        }

        private bool Editable(UltraGridColumn col)
        {
            return col.AllowUpdate == AllowUpdate.Yes || (col.AllowUpdate == AllowUpdate.NotSet && layout.AllowUpdateDefault == AllowUpdate.Yes);
        }

        private static bool IsChecked(object v)
        {
            return v is bool ? (bool)v : v != null && (v.ToString() == "1" || string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase));
        }

        private string CellName(int row, int col)
        {
            return UniqueID + "$" + row + "_" + col;
        }

        protected override void RenderContents(HtmlTextWriter w)
        {
            int page = Math.Min(Math.Max(layout.Pager.CurrentPageIndex, 1), PageCount);
            int from = Paged ? (page - 1) * layout.Pager.PageSize : 0;
            int to = Paged ? Math.Min(rows.Count, from + layout.Pager.PageSize) : rows.Count;
            // Скрытое поле: диапазон выведенных строк, по нему читаются отправленные значения
            w.Write("<input type=\"hidden\" name=\"{0}\" value=\"{1}-{2}\" />", UniqueID, from, to);
            layout.FrameStyle.AddAttributesToRender(w);
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_main");
            w.AddAttribute(HtmlTextWriterAttribute.Border, "1");
            w.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            w.RenderBeginTag(HtmlTextWriterTag.Table);
            layout.HeaderStyleDefault.AddAttributesToRender(w);
            w.RenderBeginTag(HtmlTextWriterTag.Tr);
            bool numbers = layout.AllowRowNumberingDefault == RowNumbering.Continuous;
            if (numbers)
                w.Write("<th></th>");
            foreach (UltraGridColumn col in columns)
            {
                if (col.Hidden)
                    continue;
                Unit width = col.Width.IsEmpty ? layout.ColWidthDefault : col.Width;
                if (!width.IsEmpty)
                    w.AddStyleAttribute(HtmlTextWriterStyle.Width, width.ToString());
                w.RenderBeginTag(HtmlTextWriterTag.Th);
                w.Write(col.HeaderText);
                w.RenderEndTag();
            }
            w.RenderEndTag();
            for (int r = from; r < to; r++)
            {
                UltraGridRow row = rows[r];
                Style rs = new Style();
                rs.CopyFrom(layout.RowStyleDefault);
                if (row == ActiveRow)
                    rs.CopyFrom(layout.SelectedRowStyleDefault);
                if (row.Style != null)
                    rs.CopyFrom(row.Style);
                if (!layout.RowHeightDefault.IsEmpty)
                    rs.Height = layout.RowHeightDefault;
                rs.AddAttributesToRender(w);
                if (row.Hidden)
                    w.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
                w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_r_" + r);
                // Значения скрытых колонок (ключ строки и т.п.) - для скриптов страницы
                foreach (UltraGridCell cell in row.Cells)
                    if (cell.Column.Hidden)
                        w.AddAttribute("data-" + cell.Column.Key.ToLowerInvariant(), Convert.ToString(cell.Value));
                w.RenderBeginTag(HtmlTextWriterTag.Tr);
                if (numbers)
                    w.Write("<td>{0}</td>", r + 1);
                foreach (UltraGridCell cell in row.Cells)
                {
                    UltraGridColumn col = cell.Column;
                    if (col.Hidden)
                        continue;
                    Style cs = new Style();
                    cs.CopyFrom(col.CellStyle);
                    cs.CopyFrom(cell.Style);
                    cs.AddAttributesToRender(w);
                    w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_rc_" + r + "_" + col.Index);
                    w.RenderBeginTag(HtmlTextWriterTag.Td);
                    bool edit = Editable(col) && cell.AllowEditing != AllowEditing.No;
                    if (col.Type == ColumnType.CheckBox)
                        w.Write("<input type=\"checkbox\" name=\"{0}\"{1}{2} />", CellName(r, col.Index),
                            IsChecked(cell.Value) ? " checked=\"checked\"" : "", edit ? "" : " disabled=\"disabled\"");
                    else if (edit)
                        w.Write("<input type=\"text\" name=\"{0}\" value=\"{1}\" />", CellName(r, col.Index), HttpUtility.HtmlAttributeEncode(cell.Text));
                    else if (!string.IsNullOrEmpty(cell.TargetURL))
                        w.Write("<a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(cell.TargetURL), cell.Text);
                    else
                        w.Write(cell.Text);
                    w.RenderEndTag();
                }
                w.RenderEndTag();
            }
            if (layout.AllowAddNewDefault == AllowAddNew.Yes)
            {
                w.Write("<tr id=\"{0}_new\">{1}", ClientID, numbers ? "<td>*</td>" : "");
                foreach (UltraGridColumn col in columns)
                    if (!col.Hidden)
                        w.Write("<td><input type=\"text\" name=\"{0}$new_{1}\" /></td>", UniqueID, col.Index);
                w.Write("</tr>");
            }
            w.RenderEndTag();
            if (PageCount > 1)
            {
                Pager p = layout.Pager;
                if (page > 1)
                    PageLink(w, page - 1, p.PrevText ?? "<");
                if (p.StyleMode == PagerStyleMode.Normal)
                    for (int i = 1; i <= PageCount; i++)
                        if (i == page)
                            w.Write(" <b>{0}</b> ", i);
                        else
                            PageLink(w, i, i.ToString());
                if (page < PageCount)
                    PageLink(w, page + 1, p.NextText ?? ">");
            }
        }

        private void PageLink(HtmlTextWriter w, int page, string text)
        {
            w.Write(" <a href=\"{0}\">{1}</a> ", HttpUtility.HtmlAttributeEncode(Page.ClientScript.GetPostBackClientHyperlink(this, "Page:" + page)), HttpUtility.HtmlEncode(text));
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection form)
        {
            updated.Clear();
            string[] range = (form[UniqueID] ?? "").Split('-');
            int from, to;
            if (range.Length != 2 || !int.TryParse(range[0], out from) || !int.TryParse(range[1], out to))
                return false;
            for (int r = from; r < Math.Min(to, rows.Count); r++)
                foreach (UltraGridCell cell in rows[r].Cells)
                {
                    UltraGridColumn col = cell.Column;
                    if (col.Hidden || !Editable(col) || cell.AllowEditing == AllowEditing.No)
                        continue;
                    string posted = form[CellName(r, col.Index)];
                    object value;
                    if (col.Type == ColumnType.CheckBox)
                    {
                        bool check = posted != null;
                        if (check == IsChecked(cell.Value))
                            continue;
                        value = cell.Value is bool ? (object)check : check ? "1" : "0";
                    }
                    else if (posted == null || posted == (cell.Text ?? ""))
                        continue;
                    else
                        value = posted;
                    cell.Value = value;
                    if (rows[r].DataChanged == DataChanged.Unchanged)
                        rows[r].DataChanged = DataChanged.Modified;
                    if (!updated.Contains(rows[r]))
                        updated.Add(rows[r]);
                }
            if (layout.AllowAddNewDefault == AllowAddNew.Yes)
            {
                object[] values = new object[columns.Count];
                bool any = false;
                foreach (UltraGridColumn col in columns)
                {
                    string posted = form[UniqueID + "$new_" + col.Index];
                    if (!string.IsNullOrEmpty(posted))
                    {
                        values[col.Index] = posted;
                        any = true;
                    }
                }
                if (any)
                {
                    UltraGridRow row = rows.Add(values);
                    row.DataChanged = DataChanged.Added;
                    updated.Add(row);
                }
            }
            return updated.Count > 0;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            if (UpdateRow != null)
                foreach (UltraGridRow row in updated)
                    UpdateRow(this, new RowEventArgs(row));
        }

        // "Page:N" — переход на страницу N, "Click:N" — щелчок по строке N
        void IPostBackEventHandler.RaisePostBackEvent(string argument)
        {
            string[] a = (argument ?? "").Split(':');
            int n;
            if (a.Length != 2 || !int.TryParse(a[1], out n))
                return;
            if (a[0] == "Page")
            {
                layout.Pager.CurrentPageIndex = n;
                // Browser=Xml (загрузка по требованию): строки страницы заново из InitializeDataSource
                if (Browser == BrowserLevel.Xml && InitializeDataSource != null)
                    DataBind();
                if (PageIndexChanged != null)
                    PageIndexChanged(this, new PageEventArgs(n));
            }
            else if (a[0] == "Click" && n >= 0 && n < rows.Count)
            {
                rows[n].Activate();
                if (Click != null)
                    Click(this, new ClickEventArgs(rows[n]));
            }
        }

        // В состоянии хранятся колонки, значения и тексты ячеек, скрытые строки и страницы
        protected override object SaveViewState()
        {
            object b = base.SaveViewState();
            if (columns.Count == 0)
                return b;
            object[] cols = new object[columns.Count];
            foreach (UltraGridColumn c in columns)
                cols[c.Index] = new object[] { c.Key, c.BaseColumnName, c.HeaderText, c.Hidden, (int)c.Type, (int)c.AllowUpdate };
            object[] data = new object[rows.Count];
            for (int r = 0; r < rows.Count; r++)
            {
                object[] values = new object[columns.Count];
                string[] texts = new string[columns.Count];
                foreach (UltraGridCell cell in rows[r].Cells)
                {
                    values[cell.Column.Index] = cell.Value;
                    texts[cell.Column.Index] = cell.HasText ? cell.Text : null;
                }
                data[r] = new object[] { values, texts, rows[r].Hidden };
            }
            Pager p = layout.Pager;
            return new object[] { b, cols, data, new Triplet(p.CurrentPageIndex, p.AllowPaging, p.PageSize) };
        }

        protected override void LoadViewState(object state)
        {
            object[] s = state as object[];
            if (s == null)
            {
                base.LoadViewState(state);
                return;
            }
            base.LoadViewState(s[0]);
            columns.List.Clear();
            rows.List.Clear();
            foreach (object[] c in (object[])s[1])
            {
                UltraGridColumn col = columns.Add((string)c[0]);
                col.BaseColumnName = (string)c[1];
                col.HeaderText = (string)c[2];
                col.Hidden = (bool)c[3];
                col.Type = (ColumnType)(int)c[4];
                col.AllowUpdate = (AllowUpdate)(int)c[5];
            }
            foreach (object[] r in (object[])s[2])
            {
                UltraGridRow row = rows.Add((object[])r[0]);
                string[] texts = (string[])r[1];
                foreach (UltraGridCell cell in row.Cells)
                    if (texts[cell.Column.Index] != null)
                        cell.Text = texts[cell.Column.Index];
                row.Hidden = (bool)r[2];
            }
            Triplet p = (Triplet)s[3];
            layout.Pager.CurrentPageIndex = (int)p.First;
            layout.Pager.AllowPaging = (bool)p.Second;
            layout.Pager.PageSize = (int)p.Third;
        }
    }
}

namespace Infragistics.WebUI.UltraWebGrid.ExcelExport
{
    public class UltraWebGridExcelExporter : Control
    {
        public UltraWebGridExcelExporter() { }

        public UltraWebGridExcelExporter(string id)
        {
            ID = id;
        }

        // Видимые колонки и строки грида: заголовки (жирным) в строке rowOffset, данные ниже; колонки с colOffset
        public Workbook Export(Infragistics.WebUI.UltraWebGrid.UltraWebGrid grid, Worksheet worksheet, int rowOffset, int colOffset)
        {
            int c = colOffset;
            foreach (Infragistics.WebUI.UltraWebGrid.UltraGridColumn col in grid.Columns)
                if (!col.Hidden)
                {
                    worksheet.Rows[rowOffset].Cells[c].Value = Regex.Replace(col.HeaderText ?? "", "<[^>]*>", "");
                    worksheet.Rows[rowOffset].Cells[c++].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                }
            int r = rowOffset + 1;
            foreach (Infragistics.WebUI.UltraWebGrid.UltraGridRow row in grid.Rows)
            {
                if (row.Hidden)
                    continue;
                c = colOffset;
                foreach (Infragistics.WebUI.UltraWebGrid.UltraGridCell cell in row.Cells)
                    if (!cell.Column.Hidden)
                    {
                        WorksheetCell xc = worksheet.Rows[r].Cells[c++];
                        xc.Value = cell.HasText ? Regex.Replace(cell.Text, "<[^>]*>", "") : cell.Value is DBNull ? null : cell.Value;
                        if (cell.Style.Font.Bold)
                            xc.CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                    }
                r++;
            }
            return worksheet.Workbook;
        }
    }
}
