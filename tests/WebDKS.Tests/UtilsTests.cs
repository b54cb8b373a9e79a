using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using WebDKS;
using Xunit;

// Правила Utils и DocumentFiles, на которых стоят страницы (без базы данных)
public class UtilsTests
{
    [Fact]
    public void EmptyAndEqualRules()
    {
        // Empty means null, DBNull, whitespace-only or an empty Hashtable. 0 and false are not
        // empty.
        Assert.True(Utils.IsStringEmpty(null) && Utils.IsStringEmpty(System.DBNull.Value) && Utils.IsStringEmpty("  ") && Utils.IsStringEmpty(new Hashtable()));
        Assert.False(Utils.IsStringEmpty(0) || Utils.IsStringEmpty(false) || Utils.IsStringEmpty("x"));
        // DocumentList сравнивает и "rm_selection_reest", и "RM_SELECTION_REEST"; значения char(n) из базы - с пробелами
        Assert.True(Utils.IsStringsEqual("rm_selection_reest", "RM_SELECTION_REEST ") && Utils.IsStringsEqual(1, "1"));
        // A sign and a leading space are accepted, a decimal point is not.
        Assert.True(Utils.IsNumber("-15") && Utils.IsNumber(" 42"));
        Assert.False(Utils.IsNumber("REPORT_FORMS_TABLES") || Utils.IsNumber(null) || Utils.IsNumber("1.5"));
    }

    [Fact]
    public void SettingsFileOfTheSiteIsRead()
    {
        UserID uid = Utils.DeserializeUserID(Path.Combine(Site.Dir, "Settings", "ProjectSettings.xml"));
        Assert.Equal("127.0.0.1,14330", uid.DataServer);
        Assert.Equal("DKS", uid.DataBase);
        Assert.Equal(600, uid.CommandTimeout);
        Assert.Null(uid.Name);
    }

    [Fact]
    public void XmlLinesAreCutWithoutSplittingQuotes()
    {
        // With 7999 'a' and then "''", a plain cut at 8000 would end a part on one quote. Every
        // part must end in an even number of quotes and the parts must join back to the line.
        string line = new string('a', 7999) + "''" + new string('b', 9000);
        var parts = Utils.SeparateXmlStringBy8000(line).ToList();
        Assert.Equal(line, string.Concat(parts));
        Assert.All(parts, p => Assert.True(p.Length <= 8000 && (p.Length - p.TrimEnd('\'').Length) % 2 == 0));
    }

    [Fact]
    public void CellsFilterAndSort()
    {
        var t = new DataTable();
        t.Columns.Add("name", typeof(string));
        t.Columns.Add("sum", typeof(decimal));
        t.Columns.Add("upd", typeof(int));
        t.Rows.Add("Бюджет", 1m, 0);
        t.Rows.Add("Фонд", 2m, 0);
        // "12,5" is stored as 12.5 and an empty string as DBNull.
        Utils.SaveInCell(t.Rows[0], "sum", "12,5");
        Utils.SaveInCell(t.Rows[0], "upd", "1");
        Utils.SaveInCell(t.Rows[1], "sum", "");
        Assert.Equal(12.5m, t.Rows[0]["sum"]);
        Assert.Equal(System.DBNull.Value, t.Rows[1]["sum"]);
        // формат фильтра вкладки: "колонка#значение;"
        DataTable f = Utils.FilterTables(t, "name#юдж;sum#;");
        Assert.Single(f.Rows.Cast<DataRow>());
        Assert.Equal("Бюджет", f.Rows[0]["name"]);
        Assert.Equal(1, Utils.FilterTables(t, "sum#_empty_;").Rows.Count);
        // Sorts t in place.
        Utils.SortDataTable(t, "name DESC");
        Assert.Equal("Фонд", t.Rows[0]["name"]);
    }

    [Fact]
    public void TextFilesKeepTextAndEncoding()
    {
        // LAYOUTS does not exist yet, so SaveTextToFile must create it. A directory with or
        // without a trailing "/" both work.
        string dir = Path.Combine(Path.GetTempPath(), "webdks-utils-" + System.Guid.NewGuid().ToString("N"), "LAYOUTS");
        DocumentFiles.SaveTextToFile("grid", dir, "name#120;");
        Assert.Equal("name#120;", DocumentFiles.GetTextFromFile(Path.Combine(dir, "grid")));
        DocumentFiles.SaveTextToFile("text.txt", dir + "/", "Отчет", Encoding.GetEncoding(1251));
        Assert.Equal(Encoding.GetEncoding(1251).GetBytes("Отчет"), File.ReadAllBytes(Path.Combine(dir, "text.txt")));
        // A missing file reads as "", not an exception.
        Assert.Equal("", DocumentFiles.GetTextFromFile(Path.Combine(dir, "none")));
        Directory.Delete(Path.GetDirectoryName(dir), true);
    }
}
