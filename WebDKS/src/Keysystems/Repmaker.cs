using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Keysystems.Repmaker
{
    /// <summary>
    /// Генератор отчёта по шаблону (DataSet из CellConvert: таблица - лист, строка - строка листа).
    /// Поле #ИМЯ# в ячейке заменяется значением столбца ИМЯ первой строки таблицы настроек;
    /// строка шаблона с полями #ТАБЛИЦА.СТОЛБЕЦ# повторяется для каждой строки таблицы ТАБЛИЦА данных.
    /// Ячейка, состоящая из одного поля, получает значение как есть (число остаётся числом).
    /// </summary>
    public class Repmaker
    {
        /// <summary>Тип отчёта: 1 - xls, 2 - ods, 4 - htm</summary>
        public int reportType;
        /// <summary>Протокол работы генератора</summary>
        public StringBuilder protocol = new StringBuilder();

        // Строк на листе книги xls/ods; больший отчёт делится на книги
        private const int MaxRows = 65536;
        /// <summary>
        /// A key is letters, digits, underscores and dots, and a dot splits TABLE.COLUMN.
        /// </summary>
        private static readonly Regex Field = new Regex(@"#([\w.]+)#");

        /// <summary>
        /// Формирует отчёт в папке path; возвращает полные имена файлов (книг) или один код ошибки "#N"
        /// </summary>
        public List<string> ReportGenerate(DataSet template, DataSet data, DataTable nastr, string path, string vpath, string name)
        {
            protocol.AppendLine(string.Format("Шаблон {0}, тип отчёта {1}, папка {2} ({3})", name, reportType, path, vpath));
            // Any other type returns the code "#1" before the template is read.
            string ext = reportType == 1 ? ".xls" : reportType == 2 ? ".ods" : reportType == 4 ? ".htm" : null;
            if (ext == null)
            {
                return new List<string> { "#1" };
            }
            if (template == null || template.Tables.Count == 0)
            {
                return new List<string> { "#2" };
            }
            List<List<object[]>> sheets = new List<List<object[]>>();
            int books = 1;
            foreach (DataTable t in template.Tables)
            {
                List<object[]> rows = new List<object[]>();
                foreach (DataRow tr in t.Rows)
                {
                    DataTable band = null;
                    // The band is the first data table named before a dot in any field of the row.
                    // Fields of other tables in the same row fall back to the settings table.
                    foreach (object cell in tr.ItemArray)
                    {
                        foreach (Match m in Field.Matches(cell.ToString()))
                        {
                            string key = m.Groups[1].Value;
                            int dot = key.IndexOf('.');
                            if (band == null && dot > 0 && data != null && data.Tables.Contains(key.Substring(0, dot)))
                            {
                                band = data.Tables[key.Substring(0, dot)];
                            }
                        }
                    }
                    if (band == null)
                    {
                        rows.Add(Fill(tr.ItemArray, null, nastr));
                    }
                    else
                    {
                        // There is one output row per band row, so an empty band table drops the
                        // template row entirely.
                        foreach (DataRow dr in band.Rows)
                        {
                            rows.Add(Fill(tr.ItemArray, dr, nastr));
                        }
                    }
                }
                sheets.Add(rows);
                if (reportType != 4)
                {
                    // Books needed for the longest sheet are rounded up: 70000 rows give (70000 +
                    // 65535) / 65536 = 2. An htm report always stays one file, and an empty
                    // template still yields one book.
                    books = Math.Max(books, (rows.Count + MaxRows - 1) / MaxRows);
                }
            }
            if (string.IsNullOrEmpty(path))
            {
                path = Path.GetTempPath();
            }
            // The ticks suffix gives each call its own file names in the same folder.
            string stem = Path.GetFileNameWithoutExtension(name) + "_" + DateTime.Now.Ticks;
            List<string> result = new List<string>();
            for (int b = 0; b < books; b++)
            {
                string file = stem + (books > 1 ? "_" + (b + 1) : "") + ext;
                // A path ending in a separator is joined directly; otherwise Path.Combine inserts
                // one.
                file = path.EndsWith("\\") || path.EndsWith("/") ? path + file : Path.Combine(path, file);
                // Creates the report folder if it does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                if (reportType == 1)
                {
                    // Book b takes rows b*65536 to b*65536+65535 of every sheet. A sheet shorter
                    // than that comes out empty in this book.
                    WriteXls(file, template, sheets, b * MaxRows);
                }
                else if (reportType == 2)
                {
                    WriteOds(file, template, sheets, b * MaxRows);
                }
                else
                {
                    // Htm writes all rows of all sheets, since books stays 1.
                    WriteHtml(file, sheets);
                }
                protocol.AppendLine("Книга: " + file);
                result.Add(file);
            }
            return result;
        }

        /// <summary>
        /// Текст ошибки по коду "#N", который вернул ReportGenerate
        /// </summary>
        public string getErrorMessage(string code)
        {
            switch (code)
            {
                case "#1":
                    return string.Format("Неизвестный тип отчёта: {0}", reportType);
                case "#2":
                    return "Шаблон отчёта не содержит листов";
                default:
                    return "Ошибка генератора отчётов " + code;
            }
        }

        private object[] Fill(object[] cells, DataRow dr, DataTable nastr)
        {
            object[] res = new object[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                // Non-string cells, such as numbers from CellConvert and DBNull, are copied
                // unchanged.
                string text = cells[i] as string;
                if (text == null)
                {
                    res[i] = cells[i];
                    continue;
                }
                Match whole = Field.Match(text);
                // A match as long as the text covers the whole cell, so the raw value is kept and
                // a number or date keeps its type.
                if (whole.Success && whole.Length == text.Length)
                {
                    res[i] = Value(whole.Groups[1].Value, dr, nastr);
                    continue;
                }
                // In mixed text each field becomes text, and an unknown field becomes an empty
                // string.
                res[i] = Field.Replace(text, m => Text(Value(m.Groups[1].Value, dr, nastr)));
            }
            return res;
        }

        private object Value(string key, DataRow dr, DataTable nastr)
        {
            int dot = key.IndexOf('.');
            // A column of the current band row wins over a settings column with the same key.
            if (dr != null && dot > 0 && dr.Table.TableName == key.Substring(0, dot) && dr.Table.Columns.Contains(key.Substring(dot + 1)))
            {
                return dr[key.Substring(dot + 1)];
            }
            // Only the first settings row is used. A dotted key that does not fit the band row is
            // looked up here by its full name.
            if (nastr != null && nastr.Rows.Count > 0 && nastr.Columns.Contains(key))
            {
                return nastr.Rows[0][key];
            }
            protocol.AppendLine("Не найдено поле #" + key + "#");
            // Null leaves a whole-field cell empty in every output format.
            return null;
        }

        private static string Text(object v)
        {
            // Dates are written as dd.MM.yyyy. Other values use the invariant culture, so 1.5
            // never becomes 1,5, and null and DBNull give an empty string.
            return v is DateTime ? ((DateTime)v).ToString("dd.MM.yyyy") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static bool IsNumber(object v)
        {
            // Integral types, Single, Double and Decimal count as numbers. Boolean, Char,
            // DateTime, string and null do not.
            TypeCode tc = Convert.GetTypeCode(v);
            return tc >= TypeCode.SByte && tc <= TypeCode.Decimal;
        }

        private static void WriteXls(string file, DataSet template, List<List<object[]>> sheets, int first)
        {
            HSSFWorkbook wb = new HSSFWorkbook();
            for (int s = 0; s < sheets.Count; s++)
            {
                // Sheets follow template table order, so index s gives the matching sheet name.
                ISheet sheet = wb.CreateSheet(template.Tables[s].TableName);
                for (int r = first; r < sheets[s].Count && r < first + MaxRows; r++)
                {
                    IRow row = sheet.CreateRow(r - first);
                    object[] cells = sheets[s][r];
                    for (int c = 0; c < cells.Length; c++)
                    {
                        // Cells holding null or DBNull are not created at all.
                        if (IsNumber(cells[c]))
                        {
                            // Decimal and 64-bit values pass through double, since xls stores no
                            // other number type.
                            row.CreateCell(c).SetCellValue(Convert.ToDouble(cells[c]));
                        }
                        else if (cells[c] != null && !(cells[c] is DBNull))
                        {
                            row.CreateCell(c).SetCellValue(Text(cells[c]));
                        }
                    }
                }
            }
            using (FileStream fs = File.Create(file))
            {
                wb.Write(fs);
            }
        }

        private static void WriteOds(string file, DataSet template, List<List<object[]>> sheets, int first)
        {
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-content"
                + " xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\""
                + " xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\"><office:body><office:spreadsheet>");
            for (int s = 0; s < sheets.Count; s++)
            {
                sb.AppendFormat("<table:table table:name=\"{0}\">", SecurityElement.Escape(template.Tables[s].TableName));
                for (int r = first; r < sheets[s].Count && r < first + MaxRows; r++)
                {
                    sb.Append("<table:table-row>");
                    foreach (object v in sheets[s][r])
                    {
                        string text = SecurityElement.Escape(Text(v));
                        // Null, DBNull and empty strings give an empty cell element.
                        if (text.Length == 0)
                        {
                            sb.Append("<table:table-cell/>");
                        }
                        else
                        {
                            // For numbers the first argument closes value-type and adds
                            // office:value with the invariant text, giving value-type="float"
                            // office:value="1.5".
                            sb.AppendFormat("<table:table-cell office:value-type=\"{0}\"><text:p>{1}</text:p></table:table-cell>",
                                IsNumber(v) ? "float\" office:value=\"" + text : "string", text);
                        }
                    }
                    sb.Append("</table:table-row>");
                }
                sb.Append("</table:table>");
            }
            sb.Append("</office:spreadsheet></office:body></office:document-content>");
            const string mime = "application/vnd.oasis.opendocument.spreadsheet";
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(file)))
            {
                // mimetype - первым и без сжатия, как требует OpenDocument
                byte[] bytes = Encoding.ASCII.GetBytes(mime);
                Crc32 crc = new Crc32();
                crc.Update(bytes);
                // For a stored entry, size and CRC are set before its data are written.
                zip.PutNextEntry(new ZipEntry("mimetype") { CompressionMethod = CompressionMethod.Stored, Size = bytes.Length, Crc = crc.Value });
                zip.Write(bytes, 0, bytes.Length);
                string manifest = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\">"
                    + "<manifest:file-entry manifest:media-type=\"" + mime + "\" manifest:full-path=\"/\"/>"
                    + "<manifest:file-entry manifest:media-type=\"text/xml\" manifest:full-path=\"content.xml\"/></manifest:manifest>";
                // The manifest and content follow the mimetype, encoded as UTF-8 and compressed
                // with the default method.
                foreach (string[] entry in new[] { new[] { "META-INF/manifest.xml", manifest }, new[] { "content.xml", sb.ToString() } })
                {
                    zip.PutNextEntry(new ZipEntry(entry[0]));
                    bytes = Encoding.UTF8.GetBytes(entry[1]);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private static void WriteHtml(string file, List<List<object[]>> sheets)
        {
            StringBuilder sb = new StringBuilder("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body>");
            foreach (List<object[]> rows in sheets)
            {
                sb.Append("<table border=\"1\" cellspacing=\"0\">");
                foreach (object[] cells in rows)
                {
                    sb.Append("<tr>");
                    foreach (object v in cells)
                    {
                        // All sheets go into one file as consecutive tables. Numbers are
                        // right-aligned and every value is HTML-encoded.
                        sb.Append(IsNumber(v) ? "<td align=\"right\">" : "<td>").Append(HttpUtility.HtmlEncode(Text(v))).Append("</td>");
                    }
                    sb.Append("</tr>");
                }
                sb.Append("</table><br>");
            }
            File.WriteAllText(file, sb.Append("</body></html>").ToString(), Encoding.UTF8);
        }
    }
}
