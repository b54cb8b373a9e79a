using System.Data;
using System.Globalization;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Keysystems.CellConvert
{
    /// <summary>
    /// Чтение шаблона отчёта (книга Excel 97-2003, .xls/.xlt) в DataSet для Repmaker
    /// </summary>
    public class CellConvert
    {
        /// <summary>
        /// Таблица на каждый лист (имя таблицы - имя листа), строка таблицы на каждую строку листа
        /// (пустые строки листа остаются пустыми), столбцы C0, C1, ... - числа ячеек как double, прочее текстом
        /// </summary>
        public DataSet ConvertToDataSet(string fileName)
        {
            DataSet ds = new DataSet(Path.GetFileNameWithoutExtension(fileName));
            // Invariant culture keeps formatted dates and text independent of the server's
            // regional settings.
            DataFormatter fmt = new DataFormatter(CultureInfo.InvariantCulture);
            using (FileStream fs = File.OpenRead(fileName))
            {
                HSSFWorkbook wb = new HSSFWorkbook(fs);
                for (int s = 0; s < wb.NumberOfSheets; s++)
                {
                    ISheet sheet = wb.GetSheetAt(s);
                    DataTable dt = ds.Tables.Add(sheet.SheetName);
                    for (int r = 0; r <= sheet.LastRowNum; r++)
                    {
                        IRow row = sheet.GetRow(r);
                        // A missing row gives zero cells, so the table still gets an empty row and
                        // table row indexes match sheet row indexes.
                        int n = row == null ? 0 : row.LastCellNum;
                        // Columns grow with the widest row so far, and earlier rows get DBNull in
                        // the added columns. The name follows the index, so C0 is column 0.
                        while (dt.Columns.Count < n)
                        {
                            dt.Columns.Add("C" + dt.Columns.Count, typeof(object));
                        }
                        DataRow dr = dt.NewRow();
                        for (int c = 0; c < n; c++)
                        {
                            ICell cell = row.GetCell(c);
                            if (cell != null)
                            {
                                // Only plain numbers stay double. Date-formatted numbers, formulas
                                // and text become formatted strings.
                                dr[c] = cell.CellType == CellType.Numeric && !DateUtil.IsCellDateFormatted(cell) ? (object)cell.NumericCellValue : fmt.FormatCellValue(cell);
                            }
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }
            return ds;
        }
    }
}
