// Stand-in for Infragistics NetAdvantage Infragistics.Documents.Excel (Workbook, Worksheet, rows, columns,
// cells, cell format, BIFF8Writer): the sheets and formats are kept here and written to an .xls (BIFF8)
// by NPOI's HSSFWorkbook on Save. Written from the callers in this repository.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Infragistics.Documents.Excel
{
    public enum ExcelDefaultableBoolean { Default, True, False }
    public enum FillPatternStyle { Default, None, Solid }
    public enum HorizontalCellAlignment { Default, Left, Center }
    public enum VerticalCellAlignment { Default, Center }
    public enum CellBorderLineStyle { Default, Thin }
    public enum WorkbookPaletteMode { StandardPalette }

    public interface IWorkbookFont
    {
        ExcelDefaultableBoolean Bold { get; set; }
    }

    public interface IWorksheetCellFormat
    {
        IWorkbookFont Font { get; }
        ExcelDefaultableBoolean WrapText { get; set; }
        string FormatString { get; set; }
        HorizontalCellAlignment Alignment { get; set; }
        VerticalCellAlignment VerticalAlignment { get; set; }
        FillPatternStyle FillPattern { get; set; }
        Color FillPatternBackgroundColor { get; set; }
        Color FillPatternForegroundColor { get; set; }
        Color BottomBorderColor { get; set; }
        CellBorderLineStyle BottomBorderStyle { get; set; }
        Color LeftBorderColor { get; set; }
        CellBorderLineStyle LeftBorderStyle { get; set; }
        Color RightBorderColor { get; set; }
        CellBorderLineStyle RightBorderStyle { get; set; }
        Color TopBorderColor { get; set; }
        CellBorderLineStyle TopBorderStyle { get; set; }
    }

    // Формат ячейки, строки или столбца; значения Default/пустые наследуются (ячейка <- строка <- столбец)
    internal class CellFormat : IWorksheetCellFormat, IWorkbookFont
    {
        public IWorkbookFont Font { get { return this; } }
        public ExcelDefaultableBoolean Bold { get; set; }
        public ExcelDefaultableBoolean WrapText { get; set; }
        public string FormatString { get; set; }
        public HorizontalCellAlignment Alignment { get; set; }
        public VerticalCellAlignment VerticalAlignment { get; set; }
        public FillPatternStyle FillPattern { get; set; }
        public Color FillPatternBackgroundColor { get; set; }
        public Color FillPatternForegroundColor { get; set; }
        public Color BottomBorderColor { get; set; }
        public CellBorderLineStyle BottomBorderStyle { get; set; }
        public Color LeftBorderColor { get; set; }
        public CellBorderLineStyle LeftBorderStyle { get; set; }
        public Color RightBorderColor { get; set; }
        public CellBorderLineStyle RightBorderStyle { get; set; }
        public Color TopBorderColor { get; set; }
        public CellBorderLineStyle TopBorderStyle { get; set; }

        private static T Pick<T>(T a, T b, T c)
        {
            return !Equals(a, default(T)) ? a : !Equals(b, default(T)) ? b : c;
        }

        internal static CellFormat Merge(CellFormat c, CellFormat r, CellFormat k)
        {
            c = c ?? new CellFormat(); r = r ?? new CellFormat(); k = k ?? new CellFormat();
            return new CellFormat
            {
                Bold = Pick(c.Bold, r.Bold, k.Bold),
                WrapText = Pick(c.WrapText, r.WrapText, k.WrapText),
                FormatString = Pick(c.FormatString, r.FormatString, k.FormatString),
                Alignment = Pick(c.Alignment, r.Alignment, k.Alignment),
                VerticalAlignment = Pick(c.VerticalAlignment, r.VerticalAlignment, k.VerticalAlignment),
                FillPattern = Pick(c.FillPattern, r.FillPattern, k.FillPattern),
                FillPatternBackgroundColor = Pick(c.FillPatternBackgroundColor, r.FillPatternBackgroundColor, k.FillPatternBackgroundColor),
                FillPatternForegroundColor = Pick(c.FillPatternForegroundColor, r.FillPatternForegroundColor, k.FillPatternForegroundColor),
                BottomBorderColor = Pick(c.BottomBorderColor, r.BottomBorderColor, k.BottomBorderColor),
                BottomBorderStyle = Pick(c.BottomBorderStyle, r.BottomBorderStyle, k.BottomBorderStyle),
                LeftBorderColor = Pick(c.LeftBorderColor, r.LeftBorderColor, k.LeftBorderColor),
                LeftBorderStyle = Pick(c.LeftBorderStyle, r.LeftBorderStyle, k.LeftBorderStyle),
                RightBorderColor = Pick(c.RightBorderColor, r.RightBorderColor, k.RightBorderColor),
                RightBorderStyle = Pick(c.RightBorderStyle, r.RightBorderStyle, k.RightBorderStyle),
                TopBorderColor = Pick(c.TopBorderColor, r.TopBorderColor, k.TopBorderColor),
                TopBorderStyle = Pick(c.TopBorderStyle, r.TopBorderStyle, k.TopBorderStyle)
            };
        }

        // Ключ для повторного использования стилей NPOI (в .xls их не больше 4000)
        internal string Key()
        {
            return string.Join("|", Bold, WrapText, FormatString, Alignment, VerticalAlignment, FillPattern,
                FillPatternBackgroundColor.ToArgb(), FillPatternForegroundColor.ToArgb(), BottomBorderColor.ToArgb(), BottomBorderStyle,
                LeftBorderColor.ToArgb(), LeftBorderStyle, RightBorderColor.ToArgb(), RightBorderStyle, TopBorderColor.ToArgb(), TopBorderStyle);
        }

        private static short ColorIndex(HSSFWorkbook wb, Color c)
        {
            HSSFPalette palette = wb.GetCustomPalette();
            return (palette.FindColor(c.R, c.G, c.B) ?? palette.FindSimilarColor(c.R, c.G, c.B)).Indexed;
        }

        private static BorderStyle Border(CellBorderLineStyle s)
        {
            return s == CellBorderLineStyle.Thin ? BorderStyle.Thin : BorderStyle.None;
        }

        internal ICellStyle Create(HSSFWorkbook wb)
        {
            ICellStyle s = wb.CreateCellStyle();
            if (Bold == ExcelDefaultableBoolean.True)
            {
                IFont f = wb.CreateFont();
                f.Boldweight = (short)FontBoldWeight.Bold;
                s.SetFont(f);
            }
            s.WrapText = WrapText == ExcelDefaultableBoolean.True;
            if (!string.IsNullOrEmpty(FormatString))
                s.DataFormat = wb.CreateDataFormat().GetFormat(FormatString);
            if (Alignment != HorizontalCellAlignment.Default)
                s.Alignment = Alignment == HorizontalCellAlignment.Left ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            if (VerticalAlignment == VerticalCellAlignment.Center)
                s.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;
            if (FillPattern == FillPatternStyle.Solid)
            {
                s.FillPattern = NPOI.SS.UserModel.FillPattern.SolidForeground;
                if (!FillPatternForegroundColor.IsEmpty)
                    s.FillForegroundColor = ColorIndex(wb, FillPatternForegroundColor);
                if (!FillPatternBackgroundColor.IsEmpty)
                    s.FillBackgroundColor = ColorIndex(wb, FillPatternBackgroundColor);
            }
            s.BorderBottom = Border(BottomBorderStyle);
            s.BorderLeft = Border(LeftBorderStyle);
            s.BorderRight = Border(RightBorderStyle);
            s.BorderTop = Border(TopBorderStyle);
            if (!BottomBorderColor.IsEmpty) s.BottomBorderColor = ColorIndex(wb, BottomBorderColor);
            if (!LeftBorderColor.IsEmpty) s.LeftBorderColor = ColorIndex(wb, LeftBorderColor);
            if (!RightBorderColor.IsEmpty) s.RightBorderColor = ColorIndex(wb, RightBorderColor);
            if (!TopBorderColor.IsEmpty) s.TopBorderColor = ColorIndex(wb, TopBorderColor);
            return s;
        }
    }

    public class Workbook
    {
        private readonly WorksheetCollection worksheets;

        public Workbook()
        {
            worksheets = new WorksheetCollection(this);
        }

        // Палитра .xls всегда стандартная: цвета подбираются ближайшие из неё
        public Workbook(WorkbookPaletteMode paletteMode) : this()
        {
        }

        public WorksheetCollection Worksheets
        {
            get { return worksheets; }
        }

        public void Save(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
                Save(fs);
        }

        public void Save(Stream stream)
        {
            HSSFWorkbook wb = new HSSFWorkbook();
            Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
            foreach (Worksheet ws in worksheets)
                ws.Write(wb, styles);
            wb.Write(stream);
        }
    }

    public static class BIFF8Writer
    {
        public static void WriteWorkbookToFile(Workbook workbook, string fileName)
        {
            workbook.Save(fileName);
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly Workbook workbook;
        private readonly List<Worksheet> list = new List<Worksheet>();

        internal WorksheetCollection(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public Worksheet Add(string name)
        {
            Worksheet ws = new Worksheet(workbook, name);
            list.Add(ws);
            return ws;
        }

        public Worksheet this[int index]
        {
            get { return list[index]; }
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    // Список, который создаёт элемент по индексу при первом обращении
    public class GrowingList<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly Func<int, T> create;

        internal GrowingList(Func<int, T> create)
        {
            this.create = create;
        }

        public T this[int index]
        {
            get
            {
                while (items.Count <= index)
                    items.Add(create(items.Count));
                return items[index];
            }
        }

        internal List<T> Items
        {
            get { return items; }
        }
    }

    public class Worksheet
    {
        private readonly string name;

        internal Worksheet(Workbook workbook, string name)
        {
            Workbook = workbook;
            this.name = name;
            Rows = new GrowingList<WorksheetRow>(i => new WorksheetRow());
            Columns = new GrowingList<WorksheetColumn>(i => new WorksheetColumn());
        }

        public Workbook Workbook { get; private set; }
        public GrowingList<WorksheetRow> Rows { get; private set; }
        public GrowingList<WorksheetColumn> Columns { get; private set; }

        internal void Write(HSSFWorkbook wb, Dictionary<string, ICellStyle> styles)
        {
            ISheet sheet = wb.CreateSheet(name);
            List<WorksheetColumn> cols = Columns.Items;
            for (int c = 0; c < cols.Count; c++)
                if (cols[c].Width > 0)
                    sheet.SetColumnWidth(c, Math.Min(cols[c].Width, 255 * 256));
            List<WorksheetRow> rows = Rows.Items;
            for (int r = 0; r < rows.Count; r++)
            {
                IRow row = sheet.CreateRow(r);
                if (rows[r].Height > 0)
                    row.Height = (short)rows[r].Height;
                List<WorksheetCell> cells = rows[r].Cells.Items;
                for (int c = 0; c < cells.Count; c++)
                {
                    ICell cell = row.CreateCell(c);
                    object v = cells[c].Value;
                    if (v is string) cell.SetCellValue((string)v);
                    else if (v is DateTime) cell.SetCellValue((DateTime)v);
                    else if (v is bool) cell.SetCellValue((bool)v);
                    else if (v is IConvertible && !(v is DBNull) && !(v is char)) cell.SetCellValue(Convert.ToDouble(v));
                    else if (v != null && !(v is DBNull)) cell.SetCellValue(v.ToString());
                    CellFormat f = CellFormat.Merge(cells[c].Format, rows[r].Format, c < cols.Count ? cols[c].Format : null);
                    if (f.FormatString == null && v is DateTime)
                        f.FormatString = "dd.mm.yyyy";
                    string key = f.Key();
                    ICellStyle style;
                    if (!styles.TryGetValue(key, out style))
                        styles[key] = style = f.Create(wb);
                    cell.CellStyle = style;
                }
            }
        }
    }

    public class WorksheetRow
    {
        internal CellFormat Format;

        internal WorksheetRow()
        {
            Cells = new GrowingList<WorksheetCell>(i => new WorksheetCell());
        }

        public GrowingList<WorksheetCell> Cells { get; private set; }

        // Высота в twips (1/20 пункта)
        public int Height { get; set; }

        public IWorksheetCellFormat CellFormat
        {
            get { return Format ?? (Format = new CellFormat()); }
        }
    }

    public class WorksheetColumn
    {
        internal CellFormat Format;

        // Ширина в 1/256 ширины символа
        public int Width { get; set; }

        public IWorksheetCellFormat CellFormat
        {
            get { return Format ?? (Format = new CellFormat()); }
        }
    }

    public class WorksheetCell
    {
        internal CellFormat Format;

        public object Value { get; set; }

        public IWorksheetCellFormat CellFormat
        {
            get { return Format ?? (Format = new CellFormat()); }
        }
    }
}
