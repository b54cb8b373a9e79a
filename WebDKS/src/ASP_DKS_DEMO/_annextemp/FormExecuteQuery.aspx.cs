using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace WebDKS
{
    public class FormExecuteQuery : System.Web.UI.Page
    {
        protected TextBox tbQuery;
        protected TextBox tbQuestion;
        protected Button btExecute;
        protected HtmlForm form1;

        protected void btExecute_Click(object sender, EventArgs e)
        {
            try
            {
                DateTime now = System.DateTime.Now;
                int number = now.Hour * now.Day;
                int year = DateTime.Now.Year;
                int num3 = number * DateTime.DaysInMonth(year, System.DateTime.Now.Month);
                string text = this.tbQuestion.Text;
                if (num3.ToString() != text)
                {
                    Label child = new Label();
                    child.Text = "Не заполнено обязательное поле.";
                    child.ForeColor = System.Drawing.Color.Red;
                    this.form1.Controls.Add(child);
                    return;
                }
                this.tbQuery.Text = Regex.Replace(Regex.Replace(this.tbQuery.Text, "drop", "nodrop", RegexOptions.IgnoreCase), "delete", "nodelete", RegexOptions.IgnoreCase);
                DataSet set = SQLCommon.ExecuteDataSet(this.tbQuery.Text);
                if ((set == null) || ((set.Tables == null) || (set.Tables.Count == 0)))
                {
                    Label label2 = new Label();
                    label2.Text = "НЕТ ДАННЫХ.";
                    label2.ForeColor = System.Drawing.Color.Red;
                    this.form1.Controls.Add(label2);
                    return;
                }
                foreach (DataTable table in set.Tables)
                {
                    GridView child = new GridView();
                    child.DataSource = table;
                    child.DataBind();
                    child.CellPadding = 3;
                    child.ForeColor = System.Drawing.Color.Black;
                    child.GridLines = GridLines.Vertical;
                    child.BackColor = Color.White;
                    child.BorderColor = Color.FromArgb(999999);
                    child.BorderStyle = BorderStyle.Solid;
                    child.BorderWidth = Unit.Pixel(1);
                    child.FooterStyle.BackColor = Color.FromArgb(13421772);
                    child.HeaderStyle.BackColor = Color.FromArgb(13421772);
                    child.HeaderStyle.ForeColor = Color.Black;
                    child.AlternatingRowStyle.BackColor = Color.FromArgb(15658734);
                    this.form1.Controls.Add(child);
                    Label label4 = new Label();
                    label4.Text = "<hr>";
                    this.form1.Controls.Add(label4);
                }
            }
            catch (SqlException exception)
            {
                Label label6 = new Label();
                label6.Text = exception.ToString();
                this.form1.Controls.Add(label6);
                foreach (SqlError error in exception.Errors)
                {
                    label6 = new Label();
                    label6.Text = "<hr>";
                    this.form1.Controls.Add(label6);
                    label6 = new Label();
                    label6.Text = string.Format("{0}<br>SeverityLevel [{1}]<br>Строка [{2}]<br> SQL ошибка [{3}]<br> Процедура [{4}] <br> Источник [{5}]", new object[] { error.Message, error.Class, error.LineNumber, error.Number, error.Procedure, error.Source });
                    this.form1.Controls.Add(label6);
                }
            }
            catch (Exception exception2)
            {
                Label label8 = new Label();
                label8.Text = exception2.ToString();
                this.form1.Controls.Add(label8);
            }
        }
    }
}
