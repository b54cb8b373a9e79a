/*
 * Builds the summary tree of organisations that the current database login may access, as a
 * DataTable whose four columns are renamed by position for display.
 */
using System.Linq;
using System.Text;
using System.Data;

namespace WebDKS
{
    public class GetSvodTree
    {
        public static DataTable GetTree()
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.Append("SELECT rst.link, rst.link_self, rst.name, LTRIM(RTRIM(D.budg)) + '_' + E.outcode ");
            sbSQL.Append("FROM ro_svod_tree as rst ");
            sbSQL.Append("join user_form_access as ufa ");
            // ISNULL on both sides lets a null link match a null or zero link, and the SUSER_SID()
            // test keeps only rows granted to the current login.
            sbSQL.Append("on isnull(rst.link_report_org,0) = isnull(ufa.dep_link,0) ");
            sbSQL.Append("and isnull(ufa.budg_link,0) = isnull(rst.link_report_budg,0) ");
            sbSQL.Append("and ufa.sid = suser_sid() ");
            // The inner joins drop tree nodes that have no matching department or budget type.
            sbSQL.Append("JOIN dbo.departments D ON rst.[LINK_REPORT_ORG] = D.[LINK] ");
            sbSQL.Append("join dbo.kl_budg_type E ON rst.[LINK_REPORT_BUDG] = E.LINK ");
            sbSQL.Append(" ");
            
            DataTable dataTable = SQLCommon.ExecuteDataTable(sbSQL.ToString());
            // Renaming goes by index, so the SELECT column order must not change.
            dataTable.Columns[0].ColumnName = "COL_LINK";
            dataTable.Columns[0].Caption = "Линк";

            dataTable.Columns[1].ColumnName = "COL_LINK_SELF";
            dataTable.Columns[1].Caption = "Линк предка";
            dataTable.Columns[2].ColumnName = "COL_NAME";
            dataTable.Columns[2].Caption = "Имя организации";
            dataTable.Columns[3].ColumnName = "COL_KBP";
            dataTable.Columns[3].Caption = "Код бюджетополучателя";
            return dataTable;
        }
    }
}
