/*
 * Supplies a page that caches the rows of the REPORT_MUST document list, and an AJAX method that
 * turns those cached rows into task objects for the client. Page_Load must run first in the same
 * cache scope, because GetTasks reads only the table Page_Load stored under the "tasks" key. It
 * returns an empty list when that table is absent or has no rows. Each task carries a javascript
 * link that GetTaskHyperLink builds from the row's obj, link, nm, code_form and nodelink columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using AjaxPro;
using Infragistics.WebUI.UltraWebGrid;
using Allabex.Repmaker;

namespace WebDKS
{
    /// <summary>
    /// Holds one task row as returned by GetTasks; each property is filled from a column of the
    /// cached table and trimmed, with Status taken from the "isro" column.
    /// </summary>
    public class SvodTask
    {
        public string Task
        {
            get; set;
        }
        public DateTime Date
        {
            get; set;
        }
        public string FormCode
        {
            get; set;
        }

        public string FormName
        {
            get;
            set;
        }

        public string Stage
        {
            get; set;
        }

        public string HyperLink
        {
            get; set;
        }

        public string OrgName
        {
            get; set;
        }

        public string BudnName
        {
            get; set;
        }

        public int Status
        {
            get; set;
        }
    }


    public class Calendar : System.Web.UI.Page
    {
        protected HtmlForm Form1;

        /// <summary>
        /// No-cache headers and disabled view state make every request rebuild the list;
        /// registering both types lets client script call GetTasks and the ProcessDocumentList AJAX
        /// methods.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);

            Page.EnableViewState = false;

            AjaxPro.Utility.RegisterTypeForAjax(typeof(Calendar));
            AjaxPro.Utility.RegisterTypeForAjax(typeof(ProcessDocumentList));


            DocumentList documentList = new DocumentList("REPORT_MUST", DocumentList.CreateMode.WithTableInfo);

            // Only the Source table is cached, not the DocumentList; GetTasks reads it back under
            // the same "tasks" key.
            WSCache.Set(documentList.Source, "tasks");
        }

        private static string GetTaskHyperLink(DataRow taskRow)
        {
            // The counter is local and incremented once, so every link built here carries
            // rn=1000001.
            int activLink = 1000000;
            string obj = taskRow["obj"].ToString().Replace(" ", "").ToLower();
            string link = HttpUtility.UrlEncode(taskRow["link"].ToString().Replace(" ", ""));
            string orgName = HttpUtility.UrlEncode(taskRow["nm"].ToString());
            string formCode = HttpUtility.UrlEncode(taskRow["code_form"].ToString().Replace(" ", ""));
            if (taskRow["nodelink"] == null)
                return null;
            string nodeLink = HttpUtility.UrlEncode(taskRow["nodelink"].ToString().Replace(" ", ""));

            activLink += 1;

            string hyperLink = string.Empty;

            // The lowercased, space-free obj value picks the target page; the three EditReport
            // cases differ only in rs (1 for report_svod, 0 otherwise), and obj itself is passed
            // as the link or code parameter.
            switch (obj)
            {
                case "report_forms_tables":
                    hyperLink = string.Format("DocTypeChooser.aspx?link={0}&LinkSF={1}&code={2}&fc={3}&rn={4}&ac={5}&nm={6}",
                                              obj, link, nodeLink, formCode, activLink, 255, orgName);
                    break;
                case "report_svod":
                    hyperLink = string.Format("EditReport.aspx?rs=1&rn={0}&code={1}&link={2}&nodelink={3}&nm={4}",
                                              activLink, obj, link, nodeLink, orgName);
                    break;
                case "report_web_svod":
                    hyperLink = string.Format("EditReport.aspx?rs=0&rn={0}&code={1}&link={2}&nodelink={3}&nm={4}",
                                              activLink, obj, link, nodeLink, orgName);
                    break;
                case "report_web_svod_atr":
                    hyperLink = string.Format("EditReport.aspx?rs=0&rn={0}&code={1}&link={2}&nodelink={3}&nm={4}",
                                              activLink, obj, link, nodeLink, orgName);
                    break;
                case "form14_edit":
                    hyperLink = string.Format("EditTree.aspx?link={0}&LinkSF={1}&code={2}&fc={3}&rn={4}&ac={5}&nm={6}",
                                              obj, link, nodeLink, formCode, activLink, 255, orgName);
                    break;
                // An unknown obj is logged and leaves hyperLink empty, so the returned script
                // opens an empty URL.
                default:
                    Logger.ERROR(string.Format("InitHLinksWebGridColumns() {0} :: {1} :: {2} :: {3} :: {4}", obj, link, orgName, formCode, nodeLink));
                    break;
            }

            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; a'b becomes a\'b inside the single-quoted argument to
            // OpenNewWindow.
            return string.Format("javascript:OpenNewWindow('{0}');", hyperLink.Replace("\\", "\\\\").Replace("'", "\\'"));
        }


        [AjaxMethod]
        static public List<SvodTask> GetTasks(int year, int month)
        {
            var result = new List<SvodTask>();
            // Reads the table stored by Page_Load; a missing entry or a value that is not a
            // DataTable yields an empty list.
            var tasks = WSCache.Get("tasks") as DataTable;
            if (tasks != null && tasks.Rows.Count > 0)
            {
                foreach (DataRow taskRow in tasks.Rows)
                {
                    try
                    {
                        // The direct casts require date_end to hold a DateTime and isro an int; a
                        // row with any other value, DBNull included, throws and is skipped.
                        var task = new SvodTask
                                       {
                                           BudnName = taskRow["budg"].ToString().Trim(),
                                           Date = (DateTime) taskRow["date_end"],
                                           FormCode = taskRow["code_form"].ToString().Trim(),
                                           FormName = taskRow["name_form"].ToString().Trim(),
                                           HyperLink = GetTaskHyperLink(taskRow),
                                           OrgName = taskRow["nm"].ToString().Trim(),
                                           Stage = taskRow["stage"].ToString().Trim(),
                                           Status = (int) taskRow["isro"],
                                           Task = taskRow["task"].ToString().Trim()
                                       };
                        result.Add(task);
                    }
                    catch (Exception eeee)
                    {
                        // Only the message is logged, and the loop continues with the next row.
                        Logger.ERROR(string.Format("Ошибка чтения задачи [{0}]", eeee.Message));
                    }
                }
            }
            return result;
        }
    }
}
