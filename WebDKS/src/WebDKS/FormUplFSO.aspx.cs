using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Data.Common;

namespace WebDKS
{
    /// <summary>
    /// Receives a file from the browser in base64 chunks through AjaxPro calls and passes its lines
    /// to the import stored procedure.
    /// </summary>
    public class FormUplFSO : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        protected HtmlHead Head1;
        protected Button btSend;
        protected Label lbInfo;
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // Lets client script call the static AjaxMethods below, ReciveFile and ImportDoc.
            AjaxPro.Utility.RegisterTypeForAjax(typeof(FormUplFSO));

            // Each page load gets a new working folder named by the current tick count. Two loads
            // in the same tick would share one folder.
            string tempPath = string.Format(
                "{0}/Uploads/{1}",
                UserID.TempFolder,
                DateTime.Now.Ticks
            );

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            // записываем рабочую папку в скрытое поле для возможности дальнейшего обращения
            RegisterHiddenField("wsFolderName", tempPath);

            // назначаем обработчик события нажатия кнопки во время ввода 
            btSend.Attributes["onclick"] = "FSO_Send_Begin();return false;";
        }

        #region Вспомогательные функции
        /// <summary>
        /// Both paths go through GetFullPath so ".." segments are collapsed before the prefix test.
        /// The trailing separator keeps a sibling such as "Uploads2" from matching "Uploads". The
        /// root folder itself does not pass; only paths inside it do.
        /// </summary>
        private static bool IsInUploadsFolder(string path)
        {
            string root = Path.GetFullPath(Path.Combine(UserID.TempFolder, "Uploads"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Записывает данные в файл. После того как пользователем  
        /// была передана последняя порция, запускается обработка загруженного файла
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <param name="content">Часть файла</param>
        /// <param name="wsFolderName">Рабочая папка</param>
        /// <param name="isEOF">Является ли последней порцией данные</param>
        /// <param name="doCalc">Выполнять ли расчет итогов</param>
        /// <returns></returns>
        [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite)]
        static public object ReciveFile(string fileName, string content, string wsFolderName, bool isEOF, bool doCalc)
        {
            // Полный путь к файлу
            string fullPath = string.Format("{0}/{1}", wsFolderName, fileName);
            // fileName must be a bare name with no directory part. wsFolderName comes back from
            // the client's hidden field, so the combined path is checked to lie under Uploads.
            if (fileName != Path.GetFileName(fileName) || !IsInUploadsFolder(fullPath))
            {
                throw new Exception("Недопустимый путь к файлу");
            }

            // Until the last chunk the file holds raw base64 text. Decoding happens only after all
            // chunks are joined, so a chunk may end at any character.
            if (!isEOF)
            {
                // Если пользователь вызвал AJAX не до конца
                // просто запишем еще порцию данных в файл
                using (StreamWriter streamWriter = new StreamWriter(fullPath, true))
                {
                    streamWriter.Write(content);
                }
                return ("NOEOF");
            }
            else
            {
                // Докачиваем данные
                string byteText = string.Empty;
                // If the first call is already the last one, no file exists yet and the content
                // alone is decoded.
                if (!File.Exists(fullPath))
                    byteText = content;
                else
                    using (StreamReader sr = new StreamReader(fullPath))
                        byteText = sr.ReadToEnd() + content;

                // Декодируем и разделяем в байты
                byte[] bytes = Convert.FromBase64String(byteText);
                // FileMode.Create truncates the base64 text and writes the decoded bytes to the
                // same path. Text that is not valid base64 makes FromBase64String throw before
                // this point, and the text file stays as it was.
                using (FileStream fs = new FileStream(fullPath, FileMode.Create))
                {
                    using (BinaryWriter w = new BinaryWriter(fs))
                    {
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            w.Write(bytes[i]);
                        }
                    }
                }

                // Записываем посылку во временную таблицу
                return ImportDoc(fullPath, fileName, "", doCalc ? 1 : 0);
            }
        }

        /// <summary>
        /// импорт присланного файла
        /// </summary>
        /// <param name="filePath">расположение файла на сервере доставки (изолированный сервер)</param>
        /// <param name="fileName">имя файла</param>
        /// <param name="doCalc"></param>
        /// <returns></returns>
        [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite)]
        static public object ImportDoc(string filePath, string fileName, string repeatValue, int doCalc)
        {
            // Every failure, including the path checks, is logged and rethrown with a common
            // prefix. Only the inner message survives.
            try
            {
                // параметры объекта на клиентском сервере начиная с кода объекта
                // играет роль кэша объекта (собираем один раз т к доставлять будут много раз)
                if (!IsInUploadsFolder(filePath))
                {
                    throw new Exception("Недопустимый путь к файлу");
                }
                // The object properties must already be in WSCache; the procedure name is looked
                // up through op.Link.
                ObjectProperties op = (WSCache.Get("Properties") as ObjectProperties);
                if (op == null)
                {
                    throw new Exception("Properties == null");
                }

                // имя процедуры импорта
                string strImportProcName = string.Empty;

                // All commands share this one connection. #import_table is a session temp table
                // and is visible to the import procedure only on the same connection.
                using (SqlConnection conn = SQLCommon.NewSqlConnection())
                {
                    // имя процедуры импорта
                    strImportProcName = SQLCommon.GetUserObjectPropertyValue(
                        conn,
                        op.Link,
                        "WEB_IMPORT_PROC"
                    ).Trim();

                    // если процедура не указана
                    if (Utils.IsStringEmpty(strImportProcName))
                    {
                        throw new Exception("Не задана процедура импорта");
                    }

                    // Скрипт вставки в базу
                    StringBuilder sbScriptInsert = new StringBuilder();
                    // orders keeps the 1-based line number, so the procedure can restore the
                    // file's line order.
                    sbScriptInsert.Append(
                        "create table #import_table (orders int, txt varchar(8000), filename varchar(128)) "
                    );

                    // точно определят кодирование файла невозможно
                    // при неоэходимости можно записать в справочник RA_FILE_CODING
                    // шаблон имени и встроку сопоставления
                    // по умолчанию примем кодирование 866 (ибо возможность определить по отсутствию какихлибо символов невозможна)             

                    // 20.08.2008 Изменения в алгоритме определения кодировки. Правила таковы:
                    // 1) Если в первой строке 1-й символ #% – файл в кодировке Windows, 
                    // если ничего нет или другие символы – файл в кодировке DOS; 
                    // 2) Если имя файла содержит последовательность букв “dos” – файл в кодировке DOS;
                    // если “win” – файл в “Windows”;
                    // 3) Если имя файла содержит последовательность букв “tab”, подбираем подходящую кодировку.  
                    int codePage = 0;
                    // A result of 1 selects code page 866 and 2 selects 1251. Anything else,
                    // including null, falls through to reading the first line.
                    SqlCommand sqlFileCoding = new SqlCommand("select dbo.RA_GET_CODING_BY_FILENAME(@fileName)", conn);
                    sqlFileCoding.CommandTimeout = UserID.CmdTimeout;
                    sqlFileCoding.Parameters.Add("@fileName", SqlDbType.VarChar, 8000).Value = fileName ?? string.Empty;
                    object fileCoding = sqlFileCoding.ExecuteScalar();
                    codePage = Utils.IsStringsEqual(fileCoding, 1) ? 866 : codePage;
                    codePage = Utils.IsStringsEqual(fileCoding, 2) ? 1251 : codePage;
                    if (codePage == 0)
                    {
                        codePage = 866;
                        // The first line is read as 1251 only to compare it with "#%". Without
                        // that marker the file is read as 866.
                        using (StreamReader sr = new StreamReader(filePath, Encoding.GetEncoding(1251)))
                        {
                            string firstString = sr.ReadLine();
                            codePage = Utils.IsStringsEqual(firstString, "#%") ? 1251 : codePage;
                        }
                    }

                    #region вставка посылки во временную таблицу
                    // Single quotes are doubled because the file name and every line are placed
                    // inside T-SQL string literals.
                    string sqlFileName = (fileName ?? string.Empty).Replace("'", "''");
                    using (StreamReader sr = new StreamReader(filePath, System.Text.Encoding.GetEncoding(codePage)))
                    {
                        int iorders = 1;
                        string currentLine;
                        // One insert per line, all in a single batch. An empty file produces only
                        // the create table, and the procedure gets an empty table.
                        while ((currentLine = sr.ReadLine()) != null)
                        {
                            // убираем спец символы
                            currentLine = currentLine.Replace("'", "''");
                            // заполняем скрипт
                            sbScriptInsert.AppendFormat(
                                "insert {0} (orders, txt, filename) select {1}, '{2}', '{3}' \r\n",
                                "#import_table", iorders, currentLine, sqlFileName
                            );

                            iorders++;
                        }
                    }
                    #endregion

                    // выполняем скрипт вставки в базу
                    SqlCommand olecmdExecOut = new SqlCommand(sbScriptInsert.ToString(), conn);
                    olecmdExecOut.CommandTimeout = UserID.CmdTimeout;
                    olecmdExecOut.ExecuteNonQuery();

                    SqlCommand sqlc = new SqlCommand(strImportProcName, conn);
                    sqlc.CommandType = CommandType.StoredProcedure;
                    sqlc.CommandTimeout = UserID.CmdTimeout;
                    // The procedure receives the temp table by name, not by contents.
                    sqlc.Parameters.Add(new SqlParameter("@varKStableName", SqlDbType.VarChar, 100)).Value = "#import_table";
                    sqlc.Parameters.Add(new SqlParameter("@ltCalcItog", SqlDbType.TinyInt)).Value = doCalc;

                    // @res carries the result column names joined by '&', placed before the first
                    // '@'.
                    sqlc.Parameters.Add(new SqlParameter("@res", SqlDbType.VarChar, 2500));
                    sqlc.Parameters["@res"].Direction = ParameterDirection.Output;

                    sqlc.Parameters.Add("@bExcess", SqlDbType.SmallInt);
                    sqlc.Parameters["@bExcess"].Direction = ParameterDirection.Output;

                    // ReciveFile always passes an empty repeatValue, so @RepeatRequest is sent
                    // only when the client calls ImportDoc directly.
                    if (!Utils.IsStringEmpty(repeatValue))
                    {
                        sqlc.Parameters.Add("@RepeatRequest", SqlDbType.Int);
                        sqlc.Parameters["@RepeatRequest"].Value = repeatValue;
                    }

                    DataSet ds = new DataSet();
                    SqlDataAdapter da = new SqlDataAdapter(sqlc);
                    da.Fill(ds);
                    // A procedure that returns no result set leaves the DataSet with no tables.
                    if (ds.Tables.Count == 0)
                    {
                        throw new Exception("Сервер не вернул данные");
                    }

                    // Output parameters are read after Fill has consumed all results. A null
                    // @bExcess counts as 0.
                    string strAttr = sqlc.Parameters["@res"].Value.ToString();
                    int bExcess = sqlc.Parameters["@bExcess"].Value == DBNull.Value ? 0 : Convert.ToInt32(sqlc.Parameters["@bExcess"].Value);

                    // When the first table has no rows, the caller gets only the tag and bExcess,
                    // and no columns are renamed.
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        return new object[] { "NO PROTOKOL", bExcess };
                    }

                    // For example, @res "A&B&C@x@y" gives attr ["A&B&C","x","y"], and columns 0 to
                    // 2 are renamed A, B, C. The procedure must not return more names than result
                    // columns.
                    string[] attr = strAttr.Split('@');
                    string strColAttr = attr[0];
                    string[] cols = strColAttr.Split('&');

                    for (int i = 0; i < cols.Length; i++)
                    {
                        ds.Tables[0].Columns[i].ColumnName = cols[i];
                    }

                    // The client reads this array by position: tag, bExcess, attr, table.
                    return new object[] { "PROTOKOL", bExcess, attr, ds.Tables[0] };
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Ошибка получения посылки \r\n {0}", e.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }
        #endregion
    }
}
