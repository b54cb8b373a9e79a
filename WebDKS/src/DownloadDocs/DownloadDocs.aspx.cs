using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib;
using ListDictionary = System.Collections.Specialized.ListDictionary;

namespace WebDKS
{
    public partial class DownloadDocs : Page, IRequiresSessionState
    {
        private UserID UID
        {
            get
            {
                var uid = Utils.DeserializeUserID(HttpContext.Current.Server.MapPath(@"Settings\ProjectSettings.xml"));
                uid.Name = "webuser";
                uid.Password = "";
                return uid;
            }
        }

        private readonly string[] m_availTypes = new[] { "F","E","S","L","I"};
        private readonly string[] m_availExtensions = {"bmp","jpg","jpeg","gif","tif","tiff","docx","doc","rtf","txt","pdf","xls","xlsx","rar","zip","ppt","odf"};
        private const string N86_CODE_SUBSTRING = "(86н)00";
        private const int MAX_SUMMARY_ATTACH_SIZE = 37000000;

        private static string AttachmentsPath
        {
            get { return string.Format("{0}/86n/Attachments/{1}", UserID.TempFolder, UserID.Current.Name); }
        }

        private string SiteUri
        {
            get
            {
                var result = UserID.Current.RealServerAddress;
                result += UserID.TempFolder.Replace(Server.MapPath(""), "") + "/eod/" + Session.SessionID;
                return result.Replace(@"\", "");
            }
        }

        
        private string OutputPath
        {
            get { return UserID.TempFolder + "/eod/" + Session.SessionID; }
        }

        private DataTable m_dtExportDocs;
        private DataTable m_dtAttachments;

        private static string SqlLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        private void InitColumns(bool is86N, DataTable dt)
        {
            dt.Columns[0].ColumnName = "Имя файла";
            if (dt.Columns.Count > 1)
            {
                dt.Columns.RemoveAt(1);
            }
            if (dt.Columns.Contains("NAMEFILE_ARH"))
            {
                dt.Columns["NAMEFILE_ARH"].Caption = "Имя архива";
            }
            dgExportDocs.AutoGenerateColumns = false;
            foreach (DataColumn aColumn in dt.Columns)
            {
                var dc = new BoundColumn
                {
                    DataField = aColumn.ColumnName,
                    HeaderText = aColumn.Caption
                };
                dgExportDocs.Columns.Add(dc);
            }
            // если 86н и один файл, добавляются кнопки отправки
            if (is86N && dt.Rows.Count == 1)
            {
                dt.Columns.Add("send");
                foreach (DataRow aRow in dt.Rows)
                {
                    aRow["send"] = "Отправить";
                }

                var dc = new ButtonColumn
                {
                    ButtonType = ButtonColumnType.PushButton,
                    HeaderText = "Отправить в минфин",
                    DataTextField = "send",
                    CommandName = "send"
                };
                dgExportDocs.Columns.Add(dc);
                btnAdd.Style[HtmlTextWriterStyle.Visibility] = "hidden";
                return;
            }
            minfinAccount.Visible = false;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            if (UserID.Current == null)
            {
                UserID.Current = UID;
            }
            var stType = Request["type"];
            var stDocLink = Request["link"];
            var depend = Request["dep"];
            var singleFile = Request["sf"];
            if (!IsPostBack)
            {
                WSCache.ClearCache(AttachmentsPath);
                WSCache.Set(null, "ExportDocs");
                WSCache.Set(null, "Attachments");
                exportDocuments(stType, stDocLink, depend, singleFile);
                btnSend.Style[HtmlTextWriterStyle.Visibility] = "hidden";
            }
            else
            {
                m_dtExportDocs = WSCache.Get("ExportDocs") as DataTable;
                if (m_dtExportDocs != null)
                {
                    foreach (DataColumn dataColumn in m_dtExportDocs.Columns)
                    {
                        if (string.Equals(dataColumn.ColumnName, "send"))
                        {
                            dgExportDocs.Columns.Add(new ButtonColumn
                            {
                                ButtonType = ButtonColumnType.PushButton,
                                HeaderText = "Отправить в минфин",
                                DataTextField = "send",
                                CommandName = "send"
                            });
                        }
                        else
                        {
                            dgExportDocs.Columns.Add(new BoundColumn
                            {
                                DataField = dataColumn.ColumnName,
                                HeaderText = dataColumn.Caption
                            });
                        }
                    }
                    dgExportDocs.DataSource = m_dtExportDocs;
                    dgExportDocs.DataBind();
                }
            }
            btnAdd.Visible = UploadedFile.Visible = lbAddFile.Visible = String.Equals(ConfigurationManager.AppSettings["enableAddFiles"], "true", System.StringComparison.InvariantCultureIgnoreCase);
        }

        private string Links => WSCache.Get("Links_" + Request["random"]) as string ?? "82499";

        private void exportDocuments(string stType, string stDocLink, string depend, string singleFile)
        {
            var exportProcName = SQLCommon.GetUserObjectPropertyValue(stDocLink, "WEB_EXPORT_PROC").Trim();
            if (String.IsNullOrEmpty(Links))
            {
                return;
            }
            var arr = Links.Split(',');
            if (!arr.Any())
            {
                return;
            }
            var using86N = false;
            var query = $"link_saved_form = {SqlLiteral(arr[0])}";
            for (var i = 1; i < arr.Length; i++)
            {
                var link = arr[i];
                query += $" or link_saved_form = {SqlLiteral(link)}";
            }
            var str = $"select code from report_forms where link_form in (select link_form from report_saved_forms where {query})";
            var dt = SQLCommon.ExecuteDataTable(str);      
            var subsection = 0;
            foreach (DataRow dr in dt.Rows) 
            {
                var currentCode = dr["code"].ToString();
                var n86Position = currentCode.IndexOf(N86_CODE_SUBSTRING, StringComparison.Ordinal); 
                if ((n86Position != -1) && (arr.Length == 1)) // если вдруг отчет находится в 2х секциях, такого быть не может
                {
                    using86N = true;
                    if (n86Position + N86_CODE_SUBSTRING.Length < currentCode.Length)
                    {
                        var t = currentCode.Substring(n86Position + N86_CODE_SUBSTRING.Length, 1);
                        int.TryParse(t, out subsection);
                    }
                    var code86N = SQLCommon.ExecuteScalar($"SELECT atr FROM [dbo].[REPORT_SAVED_FORMS] rsf WHERE rsf.[Link_Saved_Form] = {SqlLiteral(arr[0])}");
                    WSCache.Set(new List<string> { currentCode, code86N }, "86H_CODE_ATTR");
                }
            }
            // созд. вср. табл.
            var createStrings = new StringCollection
            {
                $"create table {"#ftf_docslinks"} (link int)"
            };
            foreach (var s in arr)
            {
                createStrings.Add($" insert {"#ftf_docslinks"} (link) select {SqlLiteral(s)}");
            }

            createStrings.Add($@" if object_id('tempdb..#tabExportLog') is not null begin drop table #tabExportLog end create table #tabExportLog([TXT] VARCHAR(8000),[ORDER] INT IDENTITY(1,1))");

            str = $"{exportProcName} @varKSiMode={SqlLiteral(stType)}, @varKStableName='{"#ftf_docslinks"}', @tWithChildren={SqlLiteral(depend)}, @tToOneFile={SqlLiteral(singleFile)}";

            using (var conn = SQLCommon.NewSqlConnection())
            using (
                var ds = SQLCommon.ExecuteDataSet(conn, str,
                    new[] { createStrings }))
            {
                if (ds.Tables.Count == 0)
                {
                    throw new Exception("Сервер не вернул данные");
                }
                if (ds.Tables.Count != 2)
                {
                    using86N = false;
                }
                var tLog = SQLCommon.ExecuteDataTable(conn, "select TXT from  #tabExportLog order BY [ORDER]");
                if (tLog != null && tLog.Rows.Count > 0 && tLog.Columns.Contains("TXT")) 
                {
                    lbResult.Text =
                       tLog.Rows.Cast<DataRow>().Aggregate(string.Empty, (current, row) => current + $@"{row["TXT"]}</br>");
                }
                var directoryInfo = Directory.CreateDirectory(OutputPath);
                var oldFiles = directoryInfo.GetFiles();
                foreach (var file in oldFiles)
                {
                    file.Delete();
                }
                var sb = new StringBuilder();
                {
                    var fileNames = new List<string>();
                    for (var i = 1; i < ds.Tables.Count; i++)
                    {
                        if (using86N)
                        {
                            m_dtAttachments = new DataTable("Attachments");
                            m_dtAttachments.Columns.Add("name", typeof(string));
                            m_dtAttachments.Columns.Add("date", typeof(string));
                            m_dtAttachments.Columns.Add("type", typeof(string));
                            m_dtAttachments.Columns.Add("size", typeof(int));
                        }
                        sb.Remove(0, sb.Length);
                        foreach (DataRow dr in ds.Tables[i].Rows)
                        {
                            var line = dr[0].ToString();
                            var isAttachment = using86N && ExtractDocuments(line);

                            if (!isAttachment)
                            {
                                sb.AppendLine(line);
                            }
                        }
                        if (using86N)
                        {
                            m_dtAttachments.ExtendedProperties["Subsection"] = subsection;
                            WSCache.Set(m_dtAttachments, "Attachments");
                            dgAttachments.DataSource = m_dtAttachments;
                            dgAttachments.DataBind();
                        }

                        // записываем
                        var fileName = ds.Tables[0].Rows[i - 1][0];
                        var outPath = OutputPath + "/" + fileName;
                        fileNames.Add(outPath);
                        var hrefPath = SiteUri + "/" + fileName;
                        ds.Tables[0].Rows[i - 1][0] = $"<A href='{hrefPath}'>{fileName}</A>";
                        // проверяем кодировку выгружаемого файла
                        string codepage;
                        try
                        {
                            var cmd = new SqlCommand("dbo.[RA_EXPORT_FORM_GET_CODEPAGE]", conn);
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandTimeout = UserID.CmdTimeout;
                            cmd.Parameters.Add("@iLINK_SAVED_FORM", SqlDbType.Int);
                            cmd.Parameters["@iLINK_SAVED_FORM"].Value = arr[ds.Tables.Count - i - 1];
                            cmd.Parameters.Add("@tMode", SqlDbType.Int);
                            cmd.Parameters["@tMode"].Value = stType;
                            cmd.Parameters.Add("@tCodePage", SqlDbType.TinyInt);
                            cmd.Parameters["@tCodePage"].Direction = ParameterDirection.Output;
                            cmd.ExecuteNonQuery();
                            codepage = cmd.Parameters["@tCodePage"].Value.ToString();
                        }
                        catch (Exception)
                        {
                            codepage = (stType == "2") ? "1" : "0";
                        }

                        using (var fs = new FileStream(outPath, FileMode.Create))
                        {
                            StreamWriter sw;
                            switch (codepage)
                            {
                                case "0":
                                    sw = new StreamWriter(fs, Encoding.GetEncoding(866));
                                    break;
                                case "1":
                                    sw = new StreamWriter(fs, Encoding.GetEncoding("windows-1251"));
                                    break;
                                default:
                                    sw = new StreamWriter(fs, Encoding.GetEncoding("utf-8"));
                                    break;
                            }

                            sw.Write(sb.ToString());
                            sw.Close();
                            fs.Close();
                        }
                    }
                    WSCache.Set(fileNames, "fileNames");

                    // запаковываем
                    if (ds.Tables.Count > 2)
                    {
                        try
                        {
                            all.NavigateUrl = SiteUri + "/all.zip";
                            Zipper.compress(OutputPath + "/all.zip", OutputPath, false, @"((.xml)|(.txt))");
                        }
                        catch (Exception ex)
                        {
                            all.Visible = false;
                            Logger.ERROR("Не удалось запаковать выгружаемые файлы: " + ex.Message);
                        }
                    }
                    else
                    {
                        all.Visible = false;
                    }
                    // обновляем сетку
                    InitColumns(using86N, ds.Tables[0]);
                    m_dtExportDocs = ds.Tables[0].Copy();
                    dgExportDocs.DataSource = m_dtExportDocs;
                    dgExportDocs.DataBind();
                    WSCache.Set(m_dtExportDocs, "ExportDocs");
                }
            }
        }


        private bool ExtractDocuments(string line)
        {
            if (line.ToLower().IndexOf("<document>") == -1)
            {
                return false;
            }
            try
            {
                var elem = XElement.Parse(line);
                var nameElem = elem.Element("name");
                if (nameElem == null)
                {
                    return false;
                }
                var attachmentName = nameElem.Value;
                nameElem = elem.Element("date");
                if (nameElem == null)
                {
                   return false;
                }
                var attachmentDate = nameElem.Value;
                nameElem = elem.Element("content");
                if (nameElem == null)
                {
                    return false;
                }
                var attachmentBase64 = nameElem.Value;
                nameElem = elem.Element("type");
                var attachmentType = nameElem == null ? string.Empty : nameElem.Value;
                return (!string.IsNullOrEmpty(attachmentName) &&
                              !string.IsNullOrEmpty(attachmentDate) &&
                              !string.IsNullOrEmpty(attachmentBase64)) &&
                    AddAttachment(attachmentBase64, attachmentName, attachmentDate, attachmentType);
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected void BtnAddClick(object sender, EventArgs eventArgs)
        {
            if (UploadedFile == null || UploadedFile.PostedFile == null)
            {
                return;
            }
            var uploadedFile = UploadedFile.PostedFile;
            m_dtAttachments = WSCache.Get("Attachments") as DataTable;
            if (m_dtAttachments == null)
            {
                return;
            }

            var ext = Path.GetExtension(uploadedFile.FileName);
            if (!string.IsNullOrEmpty(ext))
            {
                ext = ext.TrimStart('.');
            }
            if (!m_availExtensions.Contains(ext))
            {
                var extLst = m_availExtensions.Aggregate(string.Empty, (current, ext1) => current + $"{ext1}, ").TrimEnd(' ', ',');
                lbResult.Text = $"Расширение {ext} не допустимо. На Официальный сайт ГМУ допускается предоставлять файлы следующих форматов: {extLst}";
                return;
            }
            var fileName = Path.GetFileName(uploadedFile.FileName);
            if (m_dtAttachments.Select($"name like '{fileName?.Replace("'", "''")}'").Length > 0)
            {
                lbResult.Text = "Файл уже прикреплен";
                return;
            }
            var type = string.Empty;
            var subsection = 0;
            if (m_dtAttachments.ExtendedProperties.ContainsKey("Subsection") && (m_dtAttachments.ExtendedProperties["Subsection"] is int))
            {
                subsection = ((int)m_dtAttachments.ExtendedProperties["Subsection"]);
            }
            if (subsection == 1) //если пятая секция
            {
                if ((fileName == null) || (fileName.Split('_').Length < 4))
                {
                    lbResult.Text = $"Некорректное имя файла (должно быть BUS_[ИНН]_[ТИП]_[СТАТУС]*.*)";
                    return;
                }
                type = fileName.Split('_')[2];
                if (!m_availTypes.Contains(type))
                {
                    type = "O";
                }
                var status = fileName.Split('_')[3];
                if (!status.StartsWith("Q") && !status.StartsWith("R"))
                {
                    lbResult.Text = "Некорректный статус документа (должен начинаться с Q или R)";
                    return;
                }
            }
            var date = DateTime.Now.ToString("yyyy-dd-MM");
            var data = new byte[UploadedFile.PostedFile.ContentLength];
            UploadedFile.PostedFile.InputStream.Read(data, 0, data.Length);
            var base64String = Convert.ToBase64String(data, 0, data.Length);

            AddAttachment(base64String, fileName, date, type);

            dgAttachments.DataSource = m_dtAttachments;
            dgAttachments.DataBind();
            lbResult.Text = "Файл добавлен";
        }

        private bool AddAttachment(string base64String, string name, string date, string type)
        {
            var summaryLength = m_dtAttachments.Rows.Cast<DataRow>().Where(row => row["size"] is int).Sum(row => (int)row["size"]);
            if (summaryLength + base64String.Length > MAX_SUMMARY_ATTACH_SIZE)
            {
                lbResult.Text = $"Превышен суммарный размер прикрепленных файлов ({summaryLength + base64String.Length})";
                return false;
            }
            WSCache.SaveToCache(base64String, AttachmentsPath, new[] {name, date, type});
            m_dtAttachments.Rows.Add(name, date, type, base64String.Length);
            return true;
        }

        private static void EmbedDocument(string fileName, DataRow attachmentRow)
        {
            var sb = new StringBuilder();
            using (var sr = new StreamReader(fileName))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        if (line.Contains("</t:position>") || line.Contains("</position>"))
                        {
                            var attachmentName = attachmentRow["name"].ToString();
                            var attachmentDate = attachmentRow["date"].ToString();
                            var attachmentType = attachmentRow["type"].ToString();
                            var subsection = 0;
                            if (attachmentRow.Table.ExtendedProperties["Subsection"] is int)
                            {
                                subsection = (int)attachmentRow.Table.ExtendedProperties["Subsection"];
                            }
                            var attachmentBase64 = WSCache.LoadFromCache(AttachmentsPath, new[] { attachmentName, attachmentDate, attachmentType });
                            var attachment = $@"<document><name>{attachmentName}</name><date>{attachmentDate}</date><content>{attachmentBase64}</content>" +
                                             ((subsection == 1) ? $"<type>{attachmentType}</type>" : string.Empty) +
                                             $@"</document>";
                            sb.AppendLine(attachment);
                        }
                    }
                    sb.AppendLine(line);
                }
                sr.Close();
            }
            using (var fs = new FileStream(fileName, FileMode.Create))
            {
                using (var sw = new StreamWriter(fs,
                    Encoding.GetEncoding("utf-8")))
                {
                    sw.Write(sb);
                    sw.Close();
                    fs.Close();
                }
            }
        }

        protected void ItemsGrid_Command(Object source, DataGridCommandEventArgs e)
        {
            // Commands
            var sCommand = e.CommandName;
            switch (sCommand)
            {
                case "delete":
                    m_dtAttachments = WSCache.Get("Attachments") as DataTable;
                    if (m_dtAttachments != null)
                    {
                        m_dtAttachments.Rows.RemoveAt(e.Item.ItemIndex);
                        m_dtAttachments.AcceptChanges();
                        dgAttachments.DataSource = m_dtAttachments;
                        dgAttachments.DataBind();
                    }
                    break;
                case "send":
                {
                    break;
                }
            }
        }

        protected void BtnSendClick(object sender, EventArgs eventArgs)
        {
            var fileNames = WSCache.Get("fileNames") as List<string>;
            if ((fileNames == null) || (fileNames.Count <= 0))
            {
                return;
            }
            var fileName = fileNames[0];
            var processingFile = fileName;
            m_dtAttachments = WSCache.Get("Attachments") as DataTable;
            var docCount = 0;
            if (m_dtAttachments != null && (m_dtAttachments.Rows.Count > 0))
            {
                processingFile += ".tmp";
                File.Copy(fileName, processingFile);
                foreach (DataRow dr in m_dtAttachments.Rows)
                {
                    EmbedDocument(processingFile, dr);
                    docCount++;
                }
            }
            Send(processingFile, tbUser.Text, tbPassword.Text, docCount);
            File.Delete(processingFile);
        }

        public void Send(string fileName, string login, string password, int docCount)
        {
            if (String.IsNullOrEmpty(login))
            {
                lbResult.Text = "Поле 'Логин' не может быть пустым";
                return;
            }
            if (String.IsNullOrEmpty(password))
            {
                lbResult.Text = "Поле 'Пароль' не может быть пустым";
                return;
            }
            var req = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["minfinHost"]);
            var proxyAddr = ConfigurationManager.AppSettings["proxyAddr"];
            if (!String.IsNullOrEmpty(proxyAddr))
            {
                //Получение параметров прокси из файла конфигурации
                int port;
                var proxyPort = ConfigurationManager.AppSettings["proxyPort"];
                var proxy = int.TryParse(proxyPort, out port) ? new WebProxy(proxyAddr, port) : new WebProxy(proxyAddr);
                var proxyLogin = ConfigurationManager.AppSettings["proxyLogin"];
                if (!string.IsNullOrEmpty(proxyLogin))
                {
                    var proxyPassword = ConfigurationManager.AppSettings["proxyPassword"];
                    var domain = ConfigurationManager.AppSettings["domain"];
                    var creds = new NetworkCredential(proxyLogin, proxyPassword, domain);
                    proxy.Credentials = creds;
                }

                req.Proxy = proxy;
            }

            const string formDataBoundary = "---------------------------";
            var post_data_boundary = formDataBoundary + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture).Substring(0, 11);
            var cookieContainer = new CookieContainer();
            req.CookieContainer = cookieContainer;
            req.Method = "POST";
            req.KeepAlive = true;
            req.UserAgent = "ReportClient Svod-WEB";
            req.Timeout = 300000;
            req.ReadWriteTimeout = 30000000;
            req.Accept = "text/xml image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, application/x-ms-application, application/x-ms-xbap, application/vnd.ms-xpsdocument, application/xaml+xml, application/x-shockwave-flash, */*";
            req.Headers.Add(HttpRequestHeader.AcceptLanguage, "ru-RU,ru;q=0.9,en;q=0.8");
            req.ContentType = "multipart/form-data; boundary=" + post_data_boundary;
            req.ServicePoint.Expect100Continue = false;
            req.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");

            var message = new StringBuilder();
            message.AppendLine("--" + post_data_boundary);
            message.AppendLine("Content-Disposition: form-data; name=\"login\"");
            message.AppendLine();
            message.AppendLine(login);
            message.AppendLine("--" + post_data_boundary);
            message.AppendLine("Content-Disposition: form-data; name=\"password\"");
            message.AppendLine();
            message.AppendLine(password);
            message.AppendLine("--" + post_data_boundary);
            var outFileName = Path.GetFileName(fileName);
            if (!string.IsNullOrEmpty(outFileName) && outFileName.EndsWith(".tmp"))
            {
                outFileName = outFileName.Replace(".tmp", string.Empty);
            }
            message.AppendLine($"Content-Disposition: form-data; name=\"document\"; filename=\"{outFileName}\"");
            message.AppendLine("Content-Type: text/xml");
            message.AppendLine();
            string result;
            var func = false;
            try
            {
                using (var fs = new FileStream(fileName, FileMode.Open))
                {
                    using (var sr = new StreamReader(fs, Encoding.Default))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            message.AppendLine(line);
                        }
                    }
                }

                message.AppendLine();
                message.AppendLine($"--{post_data_boundary}--");

                var msgBytes = Encoding.UTF8.GetBytes(message.ToString());


                req.ContentLength = msgBytes.Length;
                var sw = req.GetRequestStream();
                sw.Write(msgBytes, 0, msgBytes.Length);
                sw.Close();

                var sr1 = new StreamReader(req.GetResponse().GetResponseStream(), Encoding.UTF8);
                result = sr1.ReadToEnd();

                sr1.Close();
                var t = req.GetResponse();
                t.Close();
            }
            catch (WebException ex)
            {
                func = true;
                result = "<h2>Сетевая ошибка</h2>Описание:<br/>" + ex.Message + "<br/>";
                if (ex.Response != null)
                {
                    var sr2 = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8);
                    result += sr2.ReadToEnd();
                    sr2.Close();
                }
            }
            catch (Exception ex)
            {
                func = true;
                result = "<h2>Ошибка</h2>Описание:<br/>" + ex.Message + "<br/>";
            }

            if (!func)
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(confirmation));
                    var xconfRes = (confirmation)serializer.Deserialize(XElement.Parse(result).CreateReader());
                    var messageValues = string.Empty;
                    var logInfo = string.Equals(xconfRes.body.result.ToString().ToLower().Trim(), "success") ? "Отчет успешно загружен" : "Ошибка обработки на сервере сайта";
                    result = $"<h2>{logInfo}</h2>";
                    if (xconfRes.body.violation != null && (xconfRes.body.violation.Length > 0))
                    {
                        result += "Примечание:<br/><table border='1' cellSpacing='1' cellPadding='1' width='100%' ><tr><th>Текст</th><th>Описание</th></tr>";
                        foreach (var violation in xconfRes.body.violation)
                        {
                            result += $"<tr><td>{violation.name}</td><td>{violation.description}</td></tr>";
                            messageValues += $"{violation.name}\t{violation.description}\r\n";
                        }
                        result += "</table>";
                    }
                    int linkSavedForm;
                    int.TryParse(Links.Trim().Trim(','), out linkSavedForm);
                    var query = $"select code from departments where link = (select link_organization from report_saved_forms where link_saved_form = {linkSavedForm})";
                    var granularityCode = SQLCommon.ExecuteScalar(query);
                    messageValues = messageValues.Replace("'", "\"");
                    if (messageValues.Length > 4000)
                    {
                        messageValues = messageValues.Substring(0, 4000);
                    }
                    var subsection = "1";
                    var code86н = string.Empty;
                    var attr = WSCache.Get("86H_CODE_ATTR") as List<string>;
                    if (attr != null && (attr.Count == 2))
                    {
                        subsection = attr[0];
                        code86н = attr[1];
                    }
                    SQLCommon.ExecuteNonQuery($"EXEC RN_SAVE_REPORT_KBK 0,{SqlLiteral(granularityCode)},0,'{DateTime.Now.ToString("yyyy-dd-MM")}',{SqlLiteral("spr_info_send_razdel_" + subsection)},0,'{logInfo}',0,'{messageValues}',{SqlLiteral(code86н)}");
                }
                catch (Exception ex2)
                {
                    result = "<h2>Ошибка XML</h2>Описание:<br/>" + ex2.Message + "<br/>";
                }
            }
            OutputResults(result);
        }

        private void OutputResults(string strReport)
        {
            lbResult.Text = strReport;
        }

        #region Web Form Designer generated code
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
        }

        /// <summary>
        /// Gets the DefaultProfile.
        /// </summary>
        protected new System.Web.Profile.DefaultProfile Profile
        {
            get { return ((System.Web.Profile.DefaultProfile)(this.Context.Profile)); }
        }

        /// <summary>
        /// Gets the Global_asax.
        /// </summary>
        protected new ASP.global_asax ApplicationInstance
        {
            get { return ((ASP.global_asax)(this.Context.ApplicationInstance)); }
        }
        #endregion
    }
}
