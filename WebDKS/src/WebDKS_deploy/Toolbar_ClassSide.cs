/*
 * Loads a toolbar's button definitions from the database and renders them as image buttons. The
 * static CreateToolBar(code, ...) resolves the object's WEB_TOOLBAR property to a toolbar code.
 * The Toolbar constructor then runs WEB_GET_DOC_FIELD_COLUMNS to read one row per button, and each
 * row becomes a ToolbarButton. The second overload adds one ImageButton per button to the
 * placeholder, in row order.
 */
using System;
using System.Data;
using System.Collections;
using System.Web.UI.WebControls;
using System.Data.Sql;
using System.Data.SqlClient;

using Microsoft.ApplicationBlocks.Data;

namespace WebDKS
{
    /// <summary>
    /// Инфо о кнопках
    /// </summary>
    [Serializable()]
    public class ToolbarButton
    {
        public string Tooltip;
        public string WebScript;
        public string ICON;
        public string Code;
        public string sqlProc;
        /// <summary>
        /// The parameter order puts sqlProc before Code, unlike the field order; the constructor
        /// call below passes WEB_EXEC_SQL and then obj_code.
        /// </summary>
        public ToolbarButton(
            string Tooltip,
            string WebScript,
            string ICON,
            string sqlProc,
            string Code
            )
        {
            this.Tooltip = Tooltip;
            this.WebScript = WebScript;
            this.ICON = ICON;
            this.Code = Code;
            this.sqlProc = sqlProc;
        }
    }
    /// <summary>
    /// Выводит тулбар
    /// </summary>
    [Serializable()]
    public class Toolbar
    {
        public ArrayList Buttons;
        /// <summary>
        /// Конструктор снабжает свойства инфо о кнопках
        /// </summary>
        public Toolbar(string objCode)
        {
            Buttons = new ArrayList(5);

            string PropList = "ICON,NAME,TOOLTIPTEXT,WEB_SCRIPT,WEB_EXEC_SQL,VISIBLE";
            string cClass = "";
            // Keeps only rows whose VISIBLE value has bit 1 set; for example, 3 passes and 2 does
            // not.
            string cWhere = @"VISIBLE&1 = 1";//VISIBLE для Web

            // Only objCode comes from the caller, so only it has its single quotes doubled; a null
            // objCode becomes an empty string.
            string SQLText = string.Format(
                @"exec WEB_GET_DOC_FIELD_COLUMNS @obj_code = '{0}', @prop_list = '{1}', @cClass = '{2}', @cWhere = '{3}'",
                (objCode ?? string.Empty).Replace("'", "''"), PropList, cClass, cWhere);

            using (DataSet dataSet = SQLCommon.ExecuteDataSet(SQLText))
            {
                if (dataSet == null)
                {
                    throw new Exception("Ошибка при получении тулбара");
                }
                // A result that has a table but no rows is not an error and gives a toolbar with
                // no buttons.
                if (dataSet.Tables.Count == 0)
                {
                    throw new Exception("Ошибка при получении тулбара");
                }

                foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    // obj_code is read even though it is not in PropList, so the procedure must
                    // return it; a DBNull column gives an empty string.
                    Buttons.Add(new ToolbarButton(dataRow["TOOLTIPTEXT"].ToString()
                        , dataRow["WEB_SCRIPT"].ToString(),
                        dataRow["ICON"].ToString(),
                        dataRow["WEB_EXEC_SQL"].ToString(),
                        dataRow["obj_code"].ToString()));
                }

            }
        }
        /// <summary>
        /// Статический метод, выводит контрол тулбара
        /// </summary>
        public static void CreateToolBar(string code, PlaceHolder placeHolder)
        {
            string toolbarName = SQLCommon.GetSystemObjectPropertyValue(code, "WEB_TOOLBAR");
            Toolbar toolBar = new Toolbar(toolbarName);
            CreateToolBar(toolBar, placeHolder);
        }

        public static void CreateToolBar(Toolbar toolBar, PlaceHolder placeHolder)
        {
            foreach (ToolbarButton toolBarButton in toolBar.Buttons)
            {
                ImageButton imageButton = new ImageButton();
                imageButton.ToolTip = toolBarButton.Tooltip;
                // ICON is taken as a file name under ks_images.
                imageButton.ImageUrl = @"ks_images\" + toolBarButton.ICON;
                imageButton.Attributes["onclick"] = toolBarButton.WebScript;
                imageButton.ID = toolBarButton.Code;
                placeHolder.Controls.Add(imageButton);
            }
        }
    }
}
