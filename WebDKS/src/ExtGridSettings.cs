/*
 * Defines two serializable data holders for an Ext.JS grid: the grid-wide settings and the
 * per-column model list. ExtGridUtils.GetGridSettings and GetColModel fill them from a tab's
 * document list. GetJsonDataPage uses each column's id as the row key.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


namespace WebDKS
{
    /// <summary>
    /// Настройки для сетки Ext.JS.
    /// </summary>
    [Serializable]
    public class ExtGridSettings
    {
        public int TabIdx;
        /// <summary>
        /// The defaults of 20 rows per page and height 600 hold only for objects not built by
        /// GetGridSettings, which sets PageSize from the user's setting.
        /// </summary>
        public int PageSize = 20;
        public int Height = 600;
        public string Title = "";
        /// <summary>
        /// GetGridSettings builds this from the tab's settings file name with spaces removed, then
        /// "_" and the tab index.
        /// </summary>
        public string StateID = "";
        public string GridSettings;
        public bool RowNumberer;
        /// <summary>
        /// Order matters: GetJsonDataPage pairs the n-th entry with the n-th DataTable column.
        /// </summary>
        public List<ExtColumn> ColModel;
    }


    /// <summary>
    /// Столбец для сетки Ext.JS.
    /// </summary>
    [Serializable]
    public class ExtColumn
    {
        /// <summary>
        /// GetColModel sets id and dataIndex to the same lower-cased DataTable column name.
        /// </summary>
        public string id;
        public string header;
        public int width = 85;
        public string dataIndex;
        public bool sortable = true;
        public bool menuDisabled = true;
        public string align;
        public bool hidden;
        public bool editable;
        public bool locked;
        /// <summary>
        /// Typed as object so either an editor name string or another value can be assigned;
        /// GetColModel assigns only strings such as "dictEditor".
        /// </summary>
        public object editor;
        public object renderer;
        public int valType;
        public int valLen;
        public bool dictOneRow;
        public string inputMask;
    }
}
