/*
 * Builds a zip for an Excel client from one stored-procedure result, then redirects the browser to
 * a calculation page that takes the zip's path. Page_Load reads the lsf query value and calls
 * PrepareFiles. PrepareFiles writes text.txt from Data via PrepareTextData, copies the
 * Excel-web.xlt template and zips both into out\<session>\<ticks>\. nowTicks is set once, before
 * PrepareFiles, and appears in both the folder path and the redirect URL, so the two match. Each
 * step logs its error and rethrows it with a prefixed message; only a redirect failure is logged
 * and swallowed.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace WebDKS
{
public partial class FormExcelClient : System.Web.UI.Page
{
    /// <summary>
    /// Request timestamp. Page_Load sets it first, so PrepareFiles and the redirect both see the
    /// same value.
    /// </summary>
    private long nowTicks;

    protected void Page_Load(object sender, EventArgs e)
    {
        nowTicks = DateTime.Now.Ticks;
        string lsf = Request.QueryString["lsf"];

        try
        {
            Logger.INFO(string.Format("Начало запуска Excel-клиента [lsf={0}]", lsf));
            // A missing or empty lsf stops here, before any folder or file is created.
            if (Utils.IsStringEmpty(lsf))
            {
                throw new Exception("Не определен LSF при запуске Excel-клиента");
            }

            PrepareFiles(lsf);
        }
        catch (Exception ex)
        {
            string msg = string.Format("Ошибка в Excel-клиенте \r\n[{0}]", ex.Message);
            Logger.ERROR(msg);
            throw new Exception(msg);
        }

        // Response.Redirect(url) ends the response by aborting the thread, which surfaces here as
        // an exception; that is why the catch logs at INFO and does not rethrow.
        try
        {
            string strSessId = HttpContext.Current.Session.SessionID;
            Response.Redirect(string.Format("FormExcelClientCalc.aspx?p0={0}&p1={1}&p1={2}", UserID.Current.RealServerAddress.TrimEnd('/'), string.Format("/out/{0}/{1}/text.zip", strSessId, nowTicks), UserID.Current.Name));
        }
        catch (Exception ex)
        {
            string msg = string.Format("Ошибка Redirect в Excel-клиенте (она пропущена) \r\n[{0}]", ex.Message);
            Logger.INFO(msg);
        }
    }

    private void PrepareFiles(string lsf)
    {
        try
        {
            string baseDir = HttpContext.Current.Server.MapPath("");
            // Example: session abc and ticks 638 give <app dir>\out\abc\638\. The trailing
            // backslash lets file names be appended directly below.
            string sessionFolder = string.Format(@"{0}\out\{1}\{2}\", baseDir, HttpContext.Current.Session.SessionID, nowTicks);

            if (!Directory.Exists(sessionFolder)) Directory.CreateDirectory(sessionFolder);

            string data = PrepareTextData(lsf);
            DocumentFiles.SaveTextToFile("text.txt", sessionFolder, data, Encoding.GetEncoding(1251));

            // The true argument overwrites a template copy already in the folder.
            File.Copy(UserID.Current.ReportDir + @"\Excel-web.xlt", sessionFolder + "Excel-web.xlt", true);

            // The last argument is a regular expression matching names that contain Excel-web.xlt
            // or text.txt, so only the two files written above go into text.zip.
            Zipper.compress(sessionFolder + "text.zip", sessionFolder, false, "((Excel-web.xlt)|(text.txt))");
        }
        catch (Exception ex)
        {
            string msg = string.Format("Ошибка при формировании файлов PrepareFiles({1}) в Excel-клиенте \r\n[{0}]", ex.Message, lsf);
            Logger.ERROR(msg);
            throw new Exception(msg);
        }
    }

    private static string PrepareTextData(string lsf)
    {
        try
        {
            using (DataTable res = Data(lsf))
            {
                StringBuilder sb = new StringBuilder();
                // Only the first column is used, and each value is followed by a bare carriage
                // return with no line feed: values A and B give "A\rB\r". Zero rows give an empty
                // text.txt.
                for (int i = 0; i < res.Rows.Count; ++i) sb.AppendFormat("{0}\r", res.Rows[i][0]);
                return sb.ToString();
            }
        }
        catch (Exception ex)
        {
            string msg = string.Format("Ошибка при формировании строки данных PrepareTextData({1}) в Excel-клиенте \r\n[{0}]", ex.Message, lsf);
            Logger.ERROR(msg);
            throw new Exception(msg);
        }
    }

    private static DataTable Data(string lsf)
    {
        try
        {
            // Single quotes in lsf are doubled before lsf goes into the quoted literal, so O'K
            // becomes O''K. READ UNCOMMITTED lets the read go ahead without waiting on locks.
            string sql = string.Format("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED exec rn_get_data_for_excel_client @LSF='{0}'", lsf.Replace("'", "''"));
            using (DataSet ds = SQLCommon.ExecuteDataSet(sql))
            {
                // A null result or one with no tables becomes an error. Otherwise only the first
                // table is returned.
                if (ds == null || ds.Tables.Count == 0) throw new Exception("Сервер не вернул данные");
                return ds.Tables[0];
            }
        }
        catch (Exception ex)
        {
            string msg = string.Format("Ошибка при определении данных Data({1}) в Excel-клиенте \r\n[{0}]", ex.Message, lsf);
            Logger.ERROR(msg);
            throw new Exception(msg);
        }
    }

}
}
