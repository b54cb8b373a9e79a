/*
 * Shows details of an exception that session holds under "ex" plus the "number" query value.
 * Without a signed-in user it writes a sign-in message and ends the response. When the debugState
 * setting is "false", it shows a blocked notice instead. Otherwise it unwraps one inner exception,
 * fills the grid with name and value rows and clears the session entry.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Configuration;

namespace WebDKS
{
	/// <summary>
	/// Страница ошибки.
	/// </summary>
	public class Error : System.Web.UI.Page
	{

        protected System.Web.UI.WebControls.Label lbError;
		protected System.Web.UI.WebControls.Button btClose;
		protected System.Web.UI.WebControls.Button btBack;
		protected System.Web.UI.WebControls.DataGrid dg;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;	

		/// <summary>
		/// Обработчик инициализации страницы, заполнение
		/// грида с описанием ошибки.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected void Page_Load(object sender, System.EventArgs e)
        {
                Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            UserID usrID = UserID.Current;
            if (usrID == null)
            {
              this.Response.Write ("Не выполнен вход в систему. Попробуйте войти повторно.");
              // Response.End stops the request, so usrID is not null below.
              this.Response.End();
            }
			try
			{
				btClose.Attributes["onclick"] ="window.close();return false;";
                // The back button reopens the path kept in session under "returnPath" plus the
                // user name. With none stored, the script gets an empty string.
                btBack.Attributes["onclick"] = "window.open('" + (Session["returnPath" + usrID.Name] as string) + "');return false;";

                string debug = ConfigurationSettings.AppSettings["debugState"];
                // Only the exact text "false" blocks the details; a missing setting lets them
                // show.
                if (debug == "false")
                {
                    lbError.Visible = true;
                    lbError.Text = "Данная возможность заблокирована в пробной версии.Обратитесь к разработчикам.";
                    return;
                }

				string uniid = Request.QueryString["number"];
				Exception ex = (Exception)Session["ex"+uniid];

				// Only one level is unwrapped, so a deeper chain shows its second exception.
				if (ex != null && ex.InnerException!= null)
				{
					ex = ex.InnerException;
				}
				
				DataTable dt = new DataTable();
		
				DataColumn dc = new DataColumn("Name",typeof(System.String));
				dt.Columns.Add(dc);
		
				dc = new DataColumn("Value",typeof(System.String));
				dt.Columns.Add(dc);

				if (ex == null)
					lbError.Visible = false;
				else
					lbError.Visible = true;

				// With nothing stored under this number, the label is hidden, the grid stays
				// unbound and the session is untouched.
				if (ex == null)
				{
					return;
				};
		
				DataRow dr=dt.NewRow();
				dr[0]="Сообщение";
				dr[1]=ex.Message;
				dt.Rows.Add(dr);

				dr=dt.NewRow();
				dr[0]="Метод вызвавший ошибку";
				// When TargetSite is null, this row keeps an empty value.
				if(ex.TargetSite != null)
				{
					dr[1]=ex.TargetSite.ToString();
				}
				dt.Rows.Add(dr);

				dr=dt.NewRow();
				dr[0]="Стек ошибки";
				dr[1]=ex.StackTrace;
				dt.Rows.Add(dr);

				dr=dt.NewRow();
				dr[0]="Тип ошибки";
				dr[1]=ex.GetType();
				dt.Rows.Add(dr);

				dr=dt.NewRow();
				dr[0]="Инфо";
				dr[1]=ex.HelpLink;
				dt.Rows.Add(dr);

				dr=dt.NewRow();
				dr[0]="Источник";
				dr[1]=ex.Source;
				dt.Rows.Add(dr);


				// Удаление ошибки из сессии, т.к. она больше не нужна после формирования страницы.
				Session["ex"+uniid]=null;

				// The entry is already cleared, so reloading the page finds nothing and shows no
				// details.
				dg.DataSource = dt;

				dg.DataBind();
			}
			catch(Exception ex)
			{
                // Any exception while building the details is replaced by this fixed message.
                Response.Write("Критическая ошибка!!! Попробуйте переподключиться...");
			}
			
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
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

		}
		#endregion

    }
}
