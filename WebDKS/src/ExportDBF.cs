/*
 * Writes the tables of a DataSet into .dbf files in the pathDbf folder, then packs them with an
 * Excel template, a workbook, .bas modules and an .ini of cell values into archives in pathOut.
 * createReport runs the steps in order: createDir clears old output, exportDataDbf builds a CREATE
 * TABLE per table and passes it to the writer chosen by the export mode, generateIni writes the
 * .ini under the random v_report name, and packFiles zips. The OLE DB writers use the Visual
 * FoxPro provider; the ODBC writer uses a dBase driver with a file DSN that writeDSN writes. The
 * paths and names are instance state, so one instance serves one report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using Allabex.DKS;
using System.Diagnostics;

namespace WebDKS
{
    /// <summary>
    /// Public fields can be changed between construction and createReport, for example instPath or
    /// lcAddModule. pathDbf and pathOut are joined to file names by plain string concatenation, so
    /// each must end with a backslash; with pathDbf "d:\dbf" a table file would be looked up as
    /// "d:\dbfc_data.dbf".
    /// </summary>
    public class ExportDBF
    {
       
        #region variable
        /// <summary>
        /// Имя каталога для генерации отчетов
        /// </summary>
        public string instPath = "c:\\client";
        /// <summary>
        /// Путь к шаблонам
        /// </summary>
        public string pathTempl;
        /// <summary>
        /// Имя REP файла
        /// </summary>
        public string repmakerName = "repmaker_h";
        /// <summary>
        /// Имя DBF файла
        /// </summary>
        public string v_reportName = "v_report";
        string mode = "";
        /// <summary>
        /// Путь для сохранения файла отчета
        /// </summary>
        public string pathOut1 = "";
        /// <summary>
        /// Путь для сохранения DBF-файла
        /// </summary>
        public string pathDbf;
        /// <summary>
        /// Имя xlt-шаблона
        /// </summary>
        public string templName1 = "";
        /// <summary>
        /// Имя xlt-шаблона без части, отделенной точкой
        /// </summary>
        public string templName = "test";
        /// <summary>
        /// Путь для сохранения результатов
        /// </summary>
        public string pathOut;
        /// <summary>
        /// Строка подключения к DBF-файлу
        /// </summary>
        string str_c;
        /// <summary>
        /// Количество выгружаемых строк
        /// </summary>
        int c_dataCount;
        /// <summary>
        /// SqlConnection для подключения к базе
        /// </summary>
        private SqlConnection sc;
        /// <summary>
        /// ID юзера
        /// </summary>
        string userID;
        /// <summary>
        /// Путь для записи DSN
        /// </summary>
        string dsnPath = Environment.SystemDirectory.Substring(0, Environment.SystemDirectory.IndexOf('\\') + 1) + "program files\\common files\\odbc\\data sources";
        /// <summary>
        /// Переменная для передачи данных для вызова функций из rep-отчетов.
        /// </summary>
        string repNum = "";
        /// <summary>
        /// Переменная для передачи переменных для вызова функций из rep-отчетов.
        /// </summary>
        string texts;
        /// <summary>
        /// Переменная для передачи переменных для вызова функций из rep-отчетов.
        /// </summary>
        string checks;
        /// <summary>
        /// Переменная для передачи переменных для вызова функций из rep-отчетов.
        /// </summary>
        string options;
        /// <summary>
        /// Переменная для передачи переменных для вызова функций из rep-отчетов.
        /// </summary>
        string otVals;
        /// <summary>
        /// Переменная для передачи переменных для вызова функций из rep-отчетов.
        /// </summary>
        string treeNames;
        /// <summary>
        /// Переменная для передачи переменных для вызова функций из rep-отчетов.
        /// </summary>
        string combo;
        /// <summary>
        /// Переменная для передачи переменных для вызова функций из rep-отчетов.
        /// </summary>
        string group;
        /// <summary>
        /// Модули, необходимые для выполнения шаблона
        /// </summary>
        public string lcAddModule = "";

        /// <summary>
        /// DataSet c даннымии для выгрузки
        /// </summary>
        private DataSet ds;
        /// <summary>
        /// Метод выгрузки
        /// </summary>
        private int exportMethod;
        #endregion

        #region Constructor
        /// <summary>
        /// exportMode selects the writer in exportDataDbf: 0 is OLE DB with an ODBC fallback, 1 is
        /// a single adapter Update, 2 is row-by-row OLE DB inserts, 3 is row-by-row ODBC inserts,
        /// and 4 or 5 only logs. Any other value writes no table at all. ds_1 is kept by reference,
        /// and exportDataDbf renames its tables and removes columns from it.
        /// </summary>
        public ExportDBF(DataSet ds_1, string pathTempl1, string pathOut1, string pathDbf1, int exportMode)
        {
            exportMethod = exportMode;
            pathTempl = pathTempl1;
            pathOut = pathOut1;
            pathDbf = pathDbf1;
            Random rnd = new Random();
            // Random.Next excludes its upper bound, so num has nine digits, 100000000 to
            // 999999998. This gives names like "v_report123456789" for the .ini and the archive,
            // so separate reports in shared folders get different names.
            int num = rnd.Next(100000000, 999999999);
            v_reportName = "v_report" + num;
            ds = ds_1;
            // The ODBC connection string for the dBase driver. DefaultDir and DBQ both point at
            // pathDbf, and FILEDSN names sss.dsn in dsnPath, the file that writeDSN writes.
            // dsnPath is the root of the system drive plus a fixed folder. For example, a
            // SystemDirectory of C:\Windows\system32 has its first backslash at index 2, which
            // gives "C:\program files\common files\odbc\data sources".
            str_c = string.Format("CollatingSequence=ASCII;PageTimeout=5;UserCommitSync=Yes;MaxScanRows=8;DefaultDir={0};FILEDSN={1};DriverId=533;DBQ={0};Deleted=0;Statistics=0;FIL=dBase 5.0;UID=admin;", pathDbf, dsnPath + "\\sss.dsn") + "Driver={Driver do Microsoft dBase (*.dbf)};MaxBufferSize=2048;Threads=3;SafeTransactions=0";
        }
        #endregion

        #region 1 Public methods

        #region 1.1 Public, void writeDSN()
        /// <summary>
        /// Создание DSN-файлов для последующей выгрузки через OleDB или ODBC
        /// </summary>
        public void writeDSN() 
        {
            // CreateText creates sss.dsn or overwrites it, and the keys repeat those in str_c. A
            // failure such as a missing folder or no write access is only logged, so the caller
            // carries on and is not told.
            try
            {
                //ODBC
                FileInfo fin = new FileInfo(dsnPath + "\\sss.dsn");
                StreamWriter sw = fin.CreateText();
                sw.WriteLine("[ODBC]");
                sw.WriteLine("DRIVER=Driver do Microsoft dBase (*.dbf)");
                sw.WriteLine("UID=admin");
                sw.WriteLine("UserCommitSync=Yes");
                sw.WriteLine("Threads=3");
                sw.WriteLine("Statistics=0");
                sw.WriteLine("SafeTransactions=0");
                sw.WriteLine("PageTimeout=5");
                sw.WriteLine("MaxScanRows=8");
                sw.WriteLine("MaxBufferSize=2048");
                sw.WriteLine("FIL=dBase 5.0");
                sw.WriteLine("DriverId=533");
                sw.WriteLine("Deleted=0");
                // DefaultDir and DBQ are the only values taken from this instance; they tie the
                // DSN to the folder where the .dbf files are written.
                sw.WriteLine(string.Format("DefaultDir={0}",pathDbf));
                sw.WriteLine(string.Format("DBQ={0}",pathDbf));
                sw.WriteLine("CollatingSequence=ASCII");
                sw.Close();
            }
            catch (Exception ex)
            {
                // The message contains an HTML line break, so it is meant to be shown in a page as
                // well as logged.
                string s = string.Format("Ошибка при записи DSN<br>{0}", ex.Message);
                Logger.ERROR(s, ex);
            }
        }
        #endregion

        #region 1.1 Public, void writeDSN1()
        /// <summary>
        /// Создание DSN-файлов для последующей выгрузки через OleDB или ODBC
        /// </summary>
        public void writeDSN1() //ODBS - Visual Fox Pro - Инструкции
        {
            // Writes sss2.dsn for the FoxPro VFP driver, with SourceType=DBF and SourceDB pointing
            // at pathDbf; str_c names sss.dsn, not this file. As in writeDSN, errors are logged
            // and not thrown.
            try
            {
                //ODBC
                FileInfo fin = new FileInfo(dsnPath + "\\sss2.dsn");
                StreamWriter sw = fin.CreateText();
                sw.WriteLine("[ODBC]");
                sw.WriteLine("DRIVER=Microsoft FoxPro VFP Driver (*.dbf)");
                sw.WriteLine("UID=");
                sw.WriteLine("Deleted=Yes");
                sw.WriteLine("Null=Yes");
                sw.WriteLine("Collate=Machine");
                sw.WriteLine("BackgroundFetch=Yes");
                sw.WriteLine("Exclusive=No");
                sw.WriteLine("SourceType=DBF");
                sw.WriteLine(string.Format("SourceDB={0}", pathDbf));
                sw.Close();
            }
            catch (Exception ex)
            {
                string s = string.Format("Ошибка при записи DSN<br>{0}", ex.Message);
                Logger.ERROR(s, ex);
            }
        }
        #endregion

        #region 1.2 Public, string createReport(string cShablon, string repmaker)
        /// <summary>
        /// Процесс генерации БД отчета, запуска программы отчета из архива и получения DBF-файла
        /// </summary>
        /// <param name="cShablon">Имя xlt-шаблона (без части, отделенной точкой)</param>
        public string createReport(string cShablon, string repmaker) //Основная функция
        {
            // Holds the error text for the caller; an empty string means the report was prepared.
            string s = "";

            // Stored before packing, because packFiles archives repmakerName + ".xls" from
            // pathTempl under this name.
            repmakerName = repmaker;
            // Must run before exportDataDbf. createDir matches files against the table names as
            // they are now and against "c_" + name, which is the name exportDataDbf gives each
            // table. That way .dbf files from an earlier run are gone before CREATE TABLE runs
            // again.
            createDir();
            s=exportDataDbf(ds);
            // Non-empty only when exportDataDbf could not open the OLE DB connection; that message
            // goes back to the caller unchanged, and no ini or archive is made.
            if (s != "")
            {
                return s;
            }
            string str_c1 = "Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + pathDbf + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False";
            string str_RUSRRO98c = "Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + pathDbf + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False";
            // Opening the connection throws if the provider cannot open pathDbf; the exception
            // leaves createReport before the ini or any archive is written.
            OleDbConnection oleDBConnection1 = new OleDbConnection(str_c1);
            oleDBConnection1.Open();
            oleDBConnection1.Close();
            oleDBConnection1.ConnectionString = str_RUSRRO98c;

            //Получаем строку с данными
            DataSet dsDataResult = new DataSet("ds1");

            // For example, "budget" becomes "budget.xlt" with templName1 "budget". "rep.v2.xlt"
            // keeps "rep.v2", because LastIndexOf cuts at the last dot only. "form.xls" keeps its
            // extension and then fails the .xlt test below.
            if (cShablon.IndexOf('.') == -1) cShablon += ".xlt";
            templName = cShablon; 
            templName1 = cShablon.Substring(0, cShablon.LastIndexOf('.'));
            #region excel-отчет
            // The test is case-insensitive and matches anywhere in the name, so "Budget.XLT"
            // passes, and so does any name that merely contains ".xlt".
            if (cShablon.ToLower().IndexOf(".xlt") > -1) //excel-отчет
            {
                // The ini is written before packing so that the v_report archive pattern in
                // packFiles finds the file in pathDbf.
                this.generateIni(cShablon);
                this.packFiles("zip");
                // The prefix is added after packFiles, so the modules.zip pattern used the bare
                // module name. The field then holds instPath + "modules\\" + name, joined exactly
                // as written.
                if (lcAddModule != "") lcAddModule = instPath+"modules\\"+lcAddModule;
                // s is still empty here, which means success.
                return s;
            }
            #endregion
            // Reached for templates that do not contain ".xlt". Nothing is packed, though the .dbf
            // files written by exportDataDbf stay in pathDbf.
            return "Не получается определить корректное имя шаблона.";
        }
        #endregion
        #endregion

        #region exportAddDbf
        /// <summary>
        /// Follows the same steps as exportDataDbf mode 0, with three differences: tables are
        /// renamed by position to the fixed names in s, Decimal and Double become N(15,3), and Guid
        /// columns are kept. It needs at most four tables; a fifth makes s[t] index past the array
        /// and throw IndexOutOfRangeException.
        /// </summary>
        private void exportAddDbf(DataSet ds) 
        {
            // Each array has one slot more than there are tables, so the last slot stays null and
            // is never read by the loop below.
            string[] s_InsertInto = new string[ds.Tables.Count + 1];
            string[] c_TableCreateQuery = new string[ds.Tables.Count + 1];
            string[] u_DataTableName = new string[ds.Tables.Count + 1];

            OleDbCommand cmd1 = new OleDbCommand();
            OdbcCommand odc = new OdbcCommand();
            OleDbCommand cmd2 = new OleDbCommand();
            OdbcDataAdapter odda = new OdbcDataAdapter();
            
            odda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            //Создаем поключение к xBase-файлу
            string strCn = "Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                            "Data Source=" + pathDbf + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                            "Encrypt Password=False";//Если работаем через OleDB
            // This probe open has no catch, unlike exportDataDbf, so a missing provider throws out
            // of the method instead of returning a message.
            OleDbConnection con = new OleDbConnection(strCn);
            con.Open();
            con.Close();
            con.ConnectionString = "Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                            "Data Source=" + pathDbf + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                            "Encrypt Password=False";//Если работаем через OleDB
            string strTableColumns = "";
            string strTableColumns1 = "";
            DataSet DSF = new DataSet("DSF");
            StringBuilder sb = new StringBuilder(500);
            StringBuilder sb1 = new StringBuilder(1000);
            // Table names by position: the first table becomes c_stru1, the second c_stru2, then
            // c_header and c_footer, which also fixes the .dbf file names.
            string[] s = { "c_stru1", "c_stru2", "c_header", "c_footer" };
            int t = 0;
            foreach (DataTable dt in ds.Tables)
            {
                dt.TableName = s[t];
                strTableColumns1 = "";
                sb = new StringBuilder(500);
                u_DataTableName[t] = dt.TableName;
                foreach (DataColumn dc in dt.Columns)
                {
                    strTableColumns += dc.ColumnName + ":" + dc.DataType.ToString() + ",";
                    string strFieldName = dc.ColumnName;
                    string ty = dc.DataType.ToString();
                    string strFieldTypeName = "";

                    switch (ty)
                    {
                        case "System.Int64":
                        case "System.Int32":
                        case "System.Int16":
                            strFieldTypeName = "Int";
                            break;
                        case "System.String":
                        case "System.Object": //Может быть таким, если используется вложенный запрос
                            // The width is the longest ToString value in the column, starting from
                            // 1; see exportDataDbf for a worked example.
                            int i = 1;
                            foreach (DataRow dr in dt.Rows)
                            {
                                if (dr[dc.ColumnName].ToString().Length > i)
                                    i = dr[dc.ColumnName].ToString().Length;
                            }
                            if (i < 255) strFieldTypeName = String.Format("Char({0})", i);
                            else strFieldTypeName = "Memo";
                            break;
                        case "System.Decimal":
                        case "System.Double":
                            // Numbers are declared with a width of 15 and 3 decimals here, not the
                            // 20 used in exportDataDbf.
                            strFieldTypeName = "N(15,3)";
                            break;
                        case "System.Boolean":
                            strFieldTypeName = "Logical";
                            break;
                        case "System.DateTime":
                            strFieldTypeName = "DateTime";
                            break;
                        // Any other type leaves the type name empty, so the definition reads
                        // "[col]  null".
                        default:
                            break;
                    }
                    strTableColumns1 += "[" + strFieldName + "] " + strFieldTypeName + " null,";
                    sb.AppendFormat("[{0}],", strFieldName);
                }
                // Removes the trailing comma; a table with no columns gives Substring(0, -1),
                // which throws ArgumentOutOfRangeException.
                strTableColumns1 = strTableColumns1.Substring(0, strTableColumns1.Length - 1);
                string sss = sb.ToString();
                sss = sss.Substring(0, sss.Length - 1);
                string s_Query = String.Format("select {1} from {0}", dt.TableName, sss);
                s_InsertInto[t] = s_Query;
                c_TableCreateQuery[t] = String.Format("create table {1}({0})", strTableColumns1, dt.TableName);

                //Текст запроса для вставки данных
                odc.CommandText = s_Query;
                odda.SelectCommand = odc;
                t++;
            }
            // Copied after renaming, so the ODBC fallback inserts into tables with the same c_
            // names as the CREATE statements.
            DSF = ds.Copy();//Копируем набор данных, на случай если выйдет ошибка при запуске ОДБЦ
            
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                // Square brackets are stripped from the select because SaveDS hands it to an OLE
                // DB adapter. Any exception from SaveDS leads to the ODBC rewrite of the same
                // table.
                try { SaveDS(ds, u_DataTableName[i], s_InsertInto[i].Replace("[", "").Replace("]", ""), c_TableCreateQuery[i], pathDbf, i); }
                catch (Exception ex)
                {
                    Logger.INFO("Запуск ОДБЦ:" + ex.Message);
                    // The ODBC path gets the copy and turns any " Y null" column type into "
                    // Currency null" before the CREATE runs.
                    SaveDS1(DSF, i, c_TableCreateQuery[i].Replace(" Y null", " Currency null"));
                }
            }

            
            if (con.State == ConnectionState.Open) con.Close();
        }
        #endregion

        #region convertDbfFormat
        /// <summary>
        /// Works only on the fixed file c:\client\c_data.dbf, through the temporary file
        /// c_data.tmp. It reads the record and header sizes from the dBase header, sets the header
        /// byte 29 mark to 201 and copies the descriptors as they are. When the mark was not 201,
        /// the records are re-encoded from cp866 to windows-1251 on the way.
        /// </summary>
        private void convertDbfFormat()
        {
            /*На выходе кодировка = 201
             * Алгоритм:
             * 1)Если кодировка в dbf изначально не 201-я,
             * то считываем файл byte[] с шагом FirstRecord+DataRecord
             * меняем кодировку с cp866 на windows-1251
             * 2)записываем файл в новый
             * 3)удаляем старый c_data.dbf файл
             * 4)переименовываем c_data.tmp в c_data.dbf
             */
            bool bIsWin1251=true;
            // If there is no c_data.dbf, nothing happens and nothing is reported.
            if (File.Exists(@"c:\client\c_data.dbf"))
            {
                FileStream fsDbf = File.Open(@"c:\client\c_data.dbf", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // FileMode.CreateNew throws IOException if c_data.tmp is left over from an earlier
                // run, so that name must be free.
                FileStream fsTemp = File.Open(@"c:\client\c_data.tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                byte[] head = new byte[32];
                fsDbf.Read(head, 0, 31);
                // The header length is bytes 8 and 9, little-endian, minus 32 for the fixed part;
                // the record length is bytes 10 and 11. Example: 0x61 and 0x01 give 97 + 256 =
                // 353, so 321 descriptor bytes; 0x2A and 0x00 give records of 42 bytes.
                int iFieldDescriptorSize = Convert.ToInt32(head[8] + 256 * head[9]) - 32;
                int iDataRecordSize = Convert.ToInt32(head[10] + 256 * head[11]);
                //Если кодировка – не 201, то меняем на 201
                if (head[29] != 201)
                {
                    // The flag is set only when the mark differed, so a file already marked 201 is
                    // copied byte for byte.
                    bIsWin1251 = false;
                    head[29] = 201;//201 - кодировка 1-й строки dbf-файла, в котой указана информация о dbf-файле
                }
                // Only the first 31 header bytes are copied; the descriptor read then continues
                // from the current stream position.
                fsTemp.Write(head, 0, 31);
                head = new byte[iFieldDescriptorSize + 1];
                fsDbf.Read(head, 0, iFieldDescriptorSize);
                fsTemp.Write(head, 0, iFieldDescriptorSize);
                head = new byte[iDataRecordSize + 1];
                int i;
                // Reads one record length at a time. The last read can be short, and only the i
                // bytes actually read are written.
                while ((i = fsDbf.Read(head, 0, iDataRecordSize)) > 0)
                {
                    // cp866 and windows-1251 are both single-byte code pages, so the converted
                    // buffer keeps one byte per input byte and record offsets do not shift.
                    if (!bIsWin1251) head = Encoding.GetEncoding("windows-1251").GetBytes(Encoding.GetEncoding("cp866").GetChars(head, 0, iDataRecordSize), 0, iDataRecordSize);
                    fsTemp.Write(head, 0, i);
                }
                fsTemp.Close();
                fsDbf.Close();
                // The original is deleted before the move, so if the move fails only the temporary
                // file is left on disk.
                File.Delete(@"c:\client\c_data.dbf");
                File.Move(@"c:\client\c_data.tmp", pathDbf + @"c:\client\c_data.dbf");
                File.Delete(@"c:\client\c_data.tmp");
            }
        }
        #endregion

        #region createDir
        /// <summary>
        /// Prepares both output folders: it creates them when missing, removes files left from
        /// earlier runs, and deletes every subfolder of pathDbf together with its contents.
        /// </summary>
        private void createDir()
        {
            DirectoryInfo di = new DirectoryInfo(pathDbf);
            if (!di.Exists)
            {
                di.Create();
            }

            // Both listings are taken before anything is deleted, so the loops work on a fixed
            // snapshot.
            FileInfo[] fi = di.GetFiles();
            DirectoryInfo[] dri = di.GetDirectories();
            foreach (FileInfo fii in fi)
            {
                foreach (DataTable dt in ds.Tables)
                {
                    // Names are compared without extension and ignoring case. For a table named
                    // "data" this removes data.dbf, c_data.dbf, c_data.fpt and also c_data.dbftmp,
                    // because the extension taken off that name is ".dbftmp".
                    if (string.Equals(Path.GetFileNameWithoutExtension(fii.Name), dt.TableName, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(fii.Name), "c_" + dt.TableName, StringComparison.OrdinalIgnoreCase)) fii.Delete();
                }
            }

            foreach (DirectoryInfo dir in dri)
            {
                // Every subdirectory is removed recursively, whatever its name.
                dir.Delete(true);
            }

            // pathOut is created if missing, so packFiles has a folder to write into.
            di = new DirectoryInfo(pathOut);
            if (!di.Exists)
            {
                di.Create();
            }

            fi = di.GetFiles();
            foreach (FileInfo fii in fi)
            {
                // Each run uses a new random v_report name, so earlier v_report archives are
                // deleted here. This also removes those of other instances that share pathOut.
                if (fii.Name.StartsWith("v_report"))
                    fii.Delete();
            }

        }
        #endregion

       
        #region packFiles packMethod(zip,arj)
        /// <summary>
        /// With "zip", builds four archives through Zipper. Any other value writes arjpak.bat into
        /// pathOut and runs it to build the matching .arj archives with arj32.
        /// </summary>
        private void packFiles(string packMethod) 
        {
            if (packMethod == "zip")
            {
                // Each archive is built in its own try, so a failure is logged, the other archives
                // are still built, and the caller gets no error.
                try { Zipper.compress(pathOut + templName1 + ".zip", pathTempl, false, templName); }
                catch (Exception ex) { Logger.ERROR("Ошибка при запаковке файла(" + pathOut + templName1 + ".zip)", ex); }
                try 
                {
                    // Fixed list of .bas modules; a non-empty lcAddModule is added as one more
                    // alternative in the same pattern.
                    if (string.IsNullOrEmpty(lcAddModule))
                        Zipper.compress(pathOut + "modules.zip", pathTempl, true, "((repmaker_h.bas$)|(repmaker_t.bas$)|(repmaker.bas$)|(function.bas$)|(odbc.bas$)|(projbudg.bas$)|(StringFunc.bas$)|(rro.bas$)|(Rhidden.bas$)|(rowcommit_new.bas$))");
                    else
                        Zipper.compress(pathOut + "modules.zip", pathTempl, true, "((" + lcAddModule + ")|(repmaker_h.bas$)|(repmaker_t.bas$)|(repmaker.bas$)|(function.bas$)|(odbc.bas$)|(projbudg.bas$)|(StringFunc.bas$)|(rro.bas$)|(Rhidden.bas$)|(rowcommit_new.bas$))");
                }
                catch (Exception ex) { Logger.ERROR("Ошибка при запаковке файла(" + pathOut + "modules.zip)", ex); }
                // The workbook repmakerName + ".xls" is taken from pathTempl into an archive named
                // after repmakerName.
                try { Zipper.compress(pathOut + repmakerName + ".zip", pathTempl, false, repmakerName + ".xls"); }
                catch (Exception ex) { Logger.ERROR("Ошибка при запаковке файла(" + pathOut + repmakerName + ".zip)", ex); }
                // The report archive takes the run's ini plus every .dbf and .fpt in pathDbf;
                // createDir has already removed earlier files with the same table names.
                try { Zipper.compress(pathOut + v_reportName + ".zip", pathDbf, false, string.Format("(({0}.ini)|(\\.dbf$)|(\\.fpt$))",v_reportName)); }
                catch (Exception ex) { Logger.ERROR("Ошибка при запаковке файла(" + pathOut + v_reportName + ".zip)", ex); }
            }
            else
            {
                // Takes the drive prefix, for example "D:" from "D:\templates\". The batch
                // switches drive on its own line, because cd alone does not change drive in cmd.
                string s1 = pathTempl.Substring(0, pathTempl.IndexOf(':') + 1);
                string s2 = pathDbf.Substring(0, pathDbf.IndexOf(':') + 1);
                FileInfo fin = new FileInfo(pathOut + "arjpak.bat");
                StreamWriter sw = fin.CreateText();

                sw.WriteLine(s1);
                sw.WriteLine("cd " + pathTempl);
                sw.WriteLine("arj32 a " + pathOut + templName1 + ".arj " + templName);
                sw.WriteLine(s1);
                sw.WriteLine("cd " + pathTempl);
                sw.WriteLine("arj32 a " + pathOut + "modules.arj MODULES");
                sw.WriteLine(s1);
                sw.WriteLine("cd " + pathTempl);
                sw.WriteLine("arj32 a " + pathOut + repmakerName.ToLower().Replace(".xls", ".arj") + " " + repmakerName + ".xls");

                sw.WriteLine(s2);
                sw.WriteLine("cd " + pathDbf);
                // Wildcards pick up every .dbf and .fpt in pathDbf, as the zip pattern does.
                sw.WriteLine("arj32 a " + pathOut + string.Format("{0}.arj {0}.ini *.dbf *.fpt", v_reportName));
                sw.Close();

                Logger.DEBUG("Запаковка файлов." + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + userID);
                Process PROC = new Process();//запускаем нашу arj-упаковку
                try
                {

                    // The batch is started with pathOut as its working directory, which is where
                    // it was written.
                    PROC.StartInfo.FileName = "arjpak.bat";
                    PROC.StartInfo.Arguments = " ";
                    PROC.StartInfo.WorkingDirectory = pathOut;
                    PROC.Start();
                    // Blocks until the batch exits, so the .arj files are complete when packFiles
                    // returns.
                    PROC.WaitForExit();

                    PROC.Close();
                }
                catch (System.IO.IOException ex)
                {
                    // An IOException is logged and swallowed, so packing continues as if it had
                    // worked.
                    Logger.ERROR(ex.Message);
                    if (ex.InnerException != null) Logger.ERROR(ex.InnerException.Message);
                    Logger.ERROR(ex.Source);
                    Logger.ERROR(ex.StackTrace);
                }
                catch (Exception ex)
                {
                    // Any other exception is logged in the same way and then rethrown to the
                    // caller.
                    Logger.ERROR(ex.Message);
                    if (ex.InnerException != null) Logger.ERROR(ex.InnerException.Message);
                    Logger.ERROR(ex.Source);
                    Logger.ERROR(ex.StackTrace);
                    throw (ex);
                }
            }

        }

        #endregion

        #region generateIni(object templ)

        /// <summary>
        /// Writes pathDbf + v_reportName + ".ini" with one [Cells] section. For template
        /// "budget.xlt" it holds A2=c:\client, B2=budget.xlt, C2=c:\client and D2=select * from
        /// c_data.dbf. That query matches the file exportDataDbf writes for a table named "data".
        /// </summary>
        private void generateIni(Object templ) //Создание ini-файла для отчета
        {
            FileInfo fin = new FileInfo(pathDbf + v_reportName + ".ini");
            StreamWriter sw1 = fin.CreateText();
            sw1.WriteLine("[Cells]");
            sw1.WriteLine(string.Format("A2={0}",instPath));//c:\client
            sw1.WriteLine(string.Format("B2={0}",templ));
            sw1.WriteLine(string.Format("C2={0}",instPath));
            sw1.WriteLine(string.Format("D2={0}",@"select * from c_data.dbf"));
            sw1.Close();
        }
        #endregion

       #region exportNastrDbf

        /// <summary>
        /// Renames the first table to "nastr", so it is written as c_nastr.dbf with the current
        /// exportMethod. A null or empty DataSet returns "" without writing anything.
        /// </summary>
        private string exportNastrDbf(DataSet dsNastr) //Выгрузка данных в формарт dbf
        {
            string s = "";

            if (dsNastr != null && dsNastr.Tables.Count > 0)
            {
                //экспорт данных
                    dsNastr.Tables[0].TableName = "nastr";
                    s=exportDataDbf(dsNastr);

            }
            return s;
        }
        #endregion

        #region exportDataDbf
        /// <summary>
        /// Turns each table into a CREATE TABLE and a select list, then sends each table to the
        /// writer chosen by exportMethod. It returns "" on success, or a message when the OLE DB
        /// provider cannot be opened. It changes the DataSet it is given: tables are renamed and
        /// Guid columns are removed.
        /// </summary>
        private string exportDataDbf(DataSet ds) //Выгрузка данных в формарт dbf
        {
            string[] s_InsertInto = new string[ds.Tables.Count + 1];
            string[] c_TableCreateQuery = new string[ds.Tables.Count + 1];
            string[] u_DataTableName = new string[ds.Tables.Count + 1];

            OleDbCommand cmd1 = new OleDbCommand();
            OdbcCommand odc = new OdbcCommand();
            OleDbCommand cmd2 = new OleDbCommand();
            OdbcDataAdapter odda = new OdbcDataAdapter();

            odda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            //Создаем поключение к xBase-файлу
            string strCn = "Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                            "Data Source=" + pathDbf + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                            "Encrypt Password=False";//Если работаем через OleDB
            OleDbConnection con = new OleDbConnection(strCn);
            // Only InvalidOperationException, which OleDbConnection.Open throws when the provider
            // is not registered, becomes the returned message. Other errors, such as an
            // OleDbException, propagate to the caller.
            try
            {
                con.Open();
            }
            catch (InvalidOperationException ex)
            {
                string s = ex.Message+"\r\nЕсли на вашем сервере приложений установлена 64-битная операционная система - используйте другой формат генерируемых отчетов.\r\nЕсли 32-битная, то на нём необходимо зарегистрировать vfpoledb.dll";
                return s;
            }
            con.Close();
            con.ConnectionString = "Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                            "Data Source=" + pathDbf + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                            "Encrypt Password=False";//Если работаем через OleDB
            string strTableColumns = "";
            string strTableColumns1 = "";
            DataSet DSF = new DataSet("DSF");
            StringBuilder sb = new StringBuilder(500);
            StringBuilder sb1 = new StringBuilder(1000);
            int t = 0;
            foreach (DataTable dt in ds.Tables)
            {
                // Adds the "c_" prefix to every table except "sklon", and this changes the
                // caller's tables. Calling it twice on the same DataSet adds the prefix twice:
                // "data" becomes "c_data" and then "c_c_data".
                if (dt.TableName != "sklon") dt.TableName = "c_" + dt.TableName;

                strTableColumns1 = "";
                sb = new StringBuilder(500);
                u_DataTableName[t] = dt.TableName;
                // The columns are copied into an array first, because removing a column from
                // dt.Columns while enumerating that collection would throw
                // InvalidOperationException.
                DataColumn[] cols = new DataColumn[dt.Columns.Count];
                dt.Columns.CopyTo(cols, 0);
                foreach (DataColumn dc in cols)
                {
                    // Guid columns are removed from the table itself, so they appear in no CREATE,
                    // no select and no insert, and not in the copy DSF either.
                    if (dc.DataType == typeof(System.Guid)) dt.Columns.Remove(dc); //DataType.Guid - для этого параметра в fox-таблицу никак нельзя записать значение.
                    else
                    {
                        strTableColumns += dc.ColumnName + ":" + dc.DataType.ToString() + ",";
                        string strFieldName = dc.ColumnName;
                        string ty = dc.DataType.ToString();
                        string strFieldTypeName = "";

                        switch (ty)
                        {
                            case "System.Int64":
                            case "System.Int32":
                            case "System.Int16":
                                strFieldTypeName = "Int";
                                break;
                            case "System.String":
                            case "System.Object": //Может быть таким, если используется вложенный запрос
                                // Starts at 1, so a column that is empty or all null still gets
                                // Char(1). With values of length 3, 17 and 9 the type is Char(17);
                                // one value of 300 characters makes it Memo. DBNull turns into ""
                                // here, so it counts as length 0.
                                int i = 1;
                                foreach (DataRow dr in dt.Rows)
                                {
                                    if (dr[dc.ColumnName].ToString().Length > i)
                                        i = dr[dc.ColumnName].ToString().Length;
                                }
                                if (i < 255) strFieldTypeName = String.Format("Char({0})", i);
                                else strFieldTypeName = "Memo";
                                break;
                            case "System.Decimal":
                            case "System.Double":
                                // Decimal and Double columns get a total width of 20 with 3
                                // decimal places.
                                strFieldTypeName = "N(20,3)";
                                break;
                            case "System.Boolean":
                                strFieldTypeName = "Logical";
                                break;
                            case "System.DateTime":
                                strFieldTypeName = "DateTime";
                                break;
                            // Types not listed here, such as byte arrays, leave the type empty, so
                            // the definition reads "[col]  null".
                            default:
                                break;
                        }
                        // Adds a definition such as "[name] Char(17) null," to the list.
                        strTableColumns1 += "[" + strFieldName + "] " + strFieldTypeName + " null,";
                        sb.AppendFormat("[{0}],", strFieldName);
                    }
                }
                // Removes the trailing comma. A table with no columns left, for example one with
                // only Guid columns, gives Substring(0, -1) and throws
                // ArgumentOutOfRangeException.
                strTableColumns1 = strTableColumns1.Substring(0, strTableColumns1.Length - 1);
                string sss = sb.ToString();
                sss = sss.Substring(0, sss.Length - 1);
                // For example "select [id],[name] from c_data"; SaveDS builds its INSERT from this
                // list once the brackets are removed.
                string s_Query = String.Format("select {1} from {0}", dt.TableName, sss);
                s_InsertInto[t] = s_Query;
                // For example "create table c_data([id] Int null,[name] Char(17) null)".
                c_TableCreateQuery[t] = String.Format("create table {1}({0})", strTableColumns1, dt.TableName);

                //Текст запроса для вставки данных
                odc.CommandText = s_Query;
                odda.SelectCommand = odc;
                t++;
            }
            // Copied after renaming and Guid removal, so the ODBC fallback in mode 0 uses the same
            // names and columns, with rows that do not depend on what Update did to ds.
            DSF = ds.Copy();//Копируем набор данных, на случай если выйдет ошибка при запуске ОДБЦ

            for (int i = 0; i < ds.Tables.Count; i++)
            {
                switch (exportMethod)
                {
                    case 0:
                #region Opened
                        // Brackets are stripped from the select before the OLE DB adapter gets it.
                        // If SaveDS throws, it has already deleted its partial .dbf, so the ODBC
                        // path can create the table again.
                        try { SaveDS(ds, u_DataTableName[i], s_InsertInto[i].Replace("[", "").Replace("]", ""), c_TableCreateQuery[i], pathDbf, i); }
                        catch (Exception ex)
                        {
                            Logger.INFO("Запуск ОДБЦ:" + ex.Message);
                            // The fallback inserts rows from the copy, with any " Y null" column
                            // type turned into " Currency null".
                            SaveDS1(DSF, i, c_TableCreateQuery[i].Replace(" Y null", " Currency null"));
                        }
                #endregion
                        break;
                    case 1:
                        // Modes 1 to 3 have no catch here, so anything they throw leaves
                        // exportDataDbf and createReport.
                        SaveDSMode1(ds, u_DataTableName[i], s_InsertInto[i].Replace("[", "").Replace("]", ""), c_TableCreateQuery[i], pathDbf, i);
                        break;
                    case 2:
                        SaveDSMode2(ds, u_DataTableName[i], s_InsertInto[i].Replace("[", "").Replace("]", ""), c_TableCreateQuery[i], pathDbf, i);
                        break;
                    case 3:
                        SaveDSMode3(ds, u_DataTableName[i], s_InsertInto[i].Replace("[", "").Replace("]", ""), c_TableCreateQuery[i], pathDbf, i);
                        break;
                    case 4:
                    case 5:
                        // Modes 4 and 5 only log a line, so no .dbf is written for the table.
                        SaveDSMode4(ds, u_DataTableName[i], pathDbf, i);
                        break;
                }
            }

            // Nothing opens con after the probe, so this check finds it closed.
            if (con.State == ConnectionState.Open) con.Close();
            return "";
        }
        #endregion
        #region static public string getStrFieldTypeName(string type, int max)
        /// <summary>
        /// Maps a type name to a column type, as in exportDataDbf, but the caller passes the string
        /// length. Decimal becomes Currency, and Double and Object are not handled. For example
        /// ("System.String", 40) gives "Char(40)", 255 gives "Memo", and "System.Double" gives "".
        /// </summary>
        static public string getStrFieldTypeName(string type, int max)
        {
            
            string strFieldTypeName="";
            switch (type)
            {
                case "System.Int64":
                case "System.Int32":
                case "System.Int16":
                    strFieldTypeName = "Int";
                    break;
                case "System.String":
                    if (max < 255) strFieldTypeName = String.Format("Char({0})", max);
                    else strFieldTypeName = "Memo";
                    break;
                case "System.Decimal":
                    strFieldTypeName = "Currency";
                    break;
                case "System.Boolean":
                    strFieldTypeName = "Logical";
                    break;
                case "System.DateTime":
                    strFieldTypeName = "DateTime";
                    break;
            }

            return strFieldTypeName;
        }
    #endregion

        #region SaveDSMode4(DataSet ds, string tablename, string path, int t)
        /// <summary>
        /// Only logs a debug line and writes no file.
        /// </summary>
        private void SaveDSMode4(DataSet ds, string tablename, string pathDbf, int t)
        {
            Logger.DEBUG("Заглушка выгрузки через DexportDBF");
        }
        #endregion
        #region SaveDS1(DataSet DSF, int t, string foxCreateTables) //Запись в dbf через ODBC
        /// <summary>
        /// ODBC writer: creates the table with foxCreateTables, inserts each row of DSF.Tables[t],
        /// and then rewrites the .dbf into a temporary file. In that rewrite the header byte 29
        /// mark is set to 201 and, when it was different, the records are re-encoded from cp866 to
        /// windows-1251.
        /// </summary>
        private void SaveDS1(DataSet DSF, int t, string foxCreateTables) //Запись в dbf через ODBC
        {
            OdbcConnection cn = new OdbcConnection(str_c);
            // sss.dsn is written before the first Open, so the FILEDSN named in str_c exists and
            // points at pathDbf.
            writeDSN();
            OdbcCommand DBCommand = new OdbcCommand(foxCreateTables, cn);
            if (cn.State != ConnectionState.Open) cn.Open();
            // The CREATE runs on its own open and close, and every insert below opens and closes
            // the connection again.
            DBCommand.ExecuteNonQuery();
            if (cn.State != ConnectionState.Closed) cn.Close();

            foreach (DataRow row in DSF.Tables[t].Rows)
            {
                if (cn.State != ConnectionState.Open) cn.Open();

                string strFieldNames = "";
                string strValues = "";
                // Values are collected in column order, because ODBC "?" placeholders are bound by
                // position, not by name.
                List<object> paramValues = new List<object>();

                foreach (DataColumn dc in DSF.Tables[t].Columns)
                {
                    strFieldNames += "[" + dc.ColumnName + "],";
                    if (row[dc.ColumnName] != DBNull.Value)
                    {
                        if (dc.DataType.ToString() == "System.String" ||
                            dc.DataType.ToString() == "System.Object")
                        {
                            strValues += "?,";
                            // Only String and Object values are sent as parameters, so their
                            // quotes and commas need no escaping.
                            paramValues.Add(row[dc.ColumnName].ToString());
                        }
                        else if (dc.DataType.ToString() == "System.DateTime")
                        {
                            // Keeps only the text before the first space of the culture's date
                            // string and parses it back, so the time of day is dropped. The OLE
                            // Automation date is then a whole number with no decimal separator to
                            // format.
                            DateTime date = DateTime.Parse(row[dc.ColumnName].ToString().Split(' ')[0]);
                            strValues += String.Format("{0},", date.ToOADate());
                        }
                        else
                        {
                            // Other values are written as literals, with commas turned into dots
                            // so that "12,5" from a comma culture becomes 12.5; booleans become
                            // True or False.
                            strValues += row[dc.ColumnName].ToString().Replace(',', '.') + ",";
                        }
                    }
                    else
                    {
                        // DBNull values become the SQL null literal.
                        strValues += "null,";
                    }
                }
                // Removes the trailing comma; a table with no columns would make Substring(0, -1)
                // throw.
                strFieldNames = strFieldNames.Substring(0, strFieldNames.Length - 1);//Удаляем последнюю запятую
                strValues = strValues.Substring(0, strValues.Length - 1);
                DBCommand = new OdbcCommand(String.Format("Insert into {0}({1}) values({2})", DSF.Tables[t].TableName, strFieldNames, strValues), cn);
                foreach (object paramValue in paramValues) DBCommand.Parameters.AddWithValue("?", paramValue);
                DBCommand.ExecuteNonQuery();
                if (cn.State != ConnectionState.Closed) cn.Close();
            }

            bool makeAscii = true;
            // The file name uses the table at the same index in the ds field, not in DSF;
            // createReport passes that same DataSet to exportDataDbf.
            string filepath = pathDbf + "//" + ds.Tables[t].TableName + ".dbf";
            if (File.Exists(filepath))
            {
                FileStream fs = File.Open(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // CreateNew throws IOException if the temporary ".dbftmp" file is left over from
                // an earlier run.
                FileStream fsTemp = File.Open(filepath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                byte[] head = new byte[32];
                fs.Read(head, 0, 31);
                // Header length from bytes 8 and 9 minus 32, and record length from bytes 10 and
                // 11, as in convertDbfFormat.
                int iFieldDescriptorSize = Convert.ToInt32(head[8] + 256 * head[9]) - 32;
                int iDataRecordSize = Convert.ToInt32(head[10] + 256 * head[11]);
                if (head[29] != 201)
                {
                    makeAscii = false;
                    head[29] = 201;
                }
                //Записываем заголовок
                fsTemp.Write(head, 0, 31);
                head = new byte[iFieldDescriptorSize + 1];
                fs.Read(head, 0, iFieldDescriptorSize);
                fsTemp.Write(head, 0, iFieldDescriptorSize);
                //Записывем столбцы и данные
                head = new byte[iDataRecordSize + 1];
                int i;
                while ((i = fs.Read(head, 0, iDataRecordSize)) > 0)
                {
                    // Single-byte to single-byte conversion, so each converted record keeps its
                    // length.
                    if (!makeAscii) head = Encoding.GetEncoding("windows-1251").GetBytes(Encoding.GetEncoding("cp866").GetChars(head, 0, iDataRecordSize), 0, iDataRecordSize);
                    fsTemp.Write(head, 0, i);
                }

                fsTemp.Close();
                fs.Close();
            }
            filepath = pathDbf + "//" + ds.Tables[t].TableName + ".dbf";
            // The original is deleted and the temporary file moved into its place. File.Delete on
            // a path that no longer exists does not throw, so the last delete does nothing after a
            // successful move.
            File.Delete(filepath);
            File.Move(filepath + "tmp", filepath);
            File.Delete(filepath + "tmp");
        }
        #endregion
        #region SaveDS2

        /// <summary>
        /// Creates the table through OLE DB with RUSSIAN collation and then inserts rows through
        /// ODBC using str_c. String values are bound as parameters; dates are written with ctod on
        /// the current culture's short date string.
        /// </summary>
        private void SaveDS2(DataSet DSF, int t, string foxCreateTables, string path) //Не выполняется, если у файла потеряни блокировка на чтение. Ошибка на insert выполнении - 1124
        {
            OdbcConnection cn = new OdbcConnection(str_c);
            //Создаем фокс-таблицу
            cn.Open();
            // The first ODBC open and close runs before the OLE DB CREATE, so ODBC errors show up
            // before the table exists.
            cn.Close();
            cn = new OdbcConnection(str_c.Replace("Collate=Machine", "Collate=RUSSIAN"));
            OdbcCommand DBCommand = new OdbcCommand(foxCreateTables, cn);
            string str_c1 = "Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                            "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                            "Encrypt Password=False";//Если работаем через OleDB
            string str_c2 = "Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                            "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                            "Encrypt Password=False";//Если работаем через OleDB
            OleDbConnection oleDBConnection1 = new OleDbConnection(str_c1);
            oleDBConnection1.Open();
            oleDBConnection1.Close();
            oleDBConnection1.ConnectionString = str_c2;
            OleDbCommand command1 = new OleDbCommand(foxCreateTables, oleDBConnection1);
            oleDBConnection1.Open();
            command1.ExecuteNonQuery();
            // The OLE DB connection is closed before the ODBC inserts begin.
            oleDBConnection1.Close();
            //Fox-таблица должна быть закрыта перед вызовом со стороны OleDB
            foreach (DataRow row in DSF.Tables[t].Rows)
            {
                if (cn.State != ConnectionState.Open) cn.Open();

                string strFieldNames = "";
                string strValues = "";
                List<object> paramValues = new List<object>();

                foreach (DataColumn dc in DSF.Tables[t].Columns)
                {
                    strFieldNames += "[" + dc.ColumnName + "],";
                    if (row[dc.ColumnName] != DBNull.Value)
                    {
                        // Only String values are parameters here; Object values fall through to
                        // the literal branch below.
                        if (dc.DataType.ToString() == "System.String")
                        {
                            strValues += "?,";
                            paramValues.Add(row[dc.ColumnName].ToString());
                        }
                        else if (dc.DataType.ToString() == "System.DateTime")
                        {
                            // The date literal follows the current culture's short date format,
                            // which the FoxPro side must accept for ctod to read it.
                            strValues += string.Format("ctod('{0}'),", Convert.ToDateTime(row[dc.ColumnName]).ToShortDateString());
                        }
                        else
                        {
                            strValues += row[dc.ColumnName].ToString().Replace(',', '.') + ",";
                        }
                    }
                    else
                    {
                        strValues += "null,";
                    }
                }
                strFieldNames = strFieldNames.Substring(0, strFieldNames.Length - 1);//Удаляем последнюю запятую
                strValues = strValues.Substring(0, strValues.Length - 1);
                DBCommand = new OdbcCommand(String.Format("Insert into {0}({1}) values({2})", DSF.Tables[t].TableName, strFieldNames, strValues), cn);
                foreach (object paramValue in paramValues) DBCommand.Parameters.AddWithValue("?", paramValue);
                DBCommand.ExecuteNonQuery();
                if (cn.State != ConnectionState.Closed) cn.Close();
            }
        }

        #endregion

        #region SaveDS
        /// <summary>
        /// Default OLE DB writer, with fallbacks. It creates the table, tries one adapter Update,
        /// and checks the row count by reading the table back. If the count differs it inserts row
        /// by row, and if it still differs it deletes the file and uses the ODBC writer. Errors
        /// delete the .dbf and are rethrown; mode 0 in exportDataDbf then rebuilds the table
        /// through ODBC. Last, the header byte 29 mark is set to 201 and the bytes are copied
        /// unchanged.
        /// </summary>
        private void SaveDS(DataSet ds, string tablename, string selCom, string crCom, string path, int t) //запись в dbf через OleDB metod
        {
            Logger.DEBUG("Выгрузка в стандартном режиме");
            Logger.DEBUG("Количество строк:" + ds.Tables[t].Rows.Count);
            try
            {
                string str_c1 = "Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                                "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                                "Encrypt Password=False";//Если работаем через OleDB
                string str_c2 = "Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                                "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                                "Encrypt Password=False";//Если работаем через OleDB
                OleDbConnection oleDBConnection1 = new OleDbConnection(str_c1);
                // The connection is opened and closed once as a probe, then its string is switched
                // to RUSSIAN collation for the commands below.
                oleDBConnection1.Open();
                oleDBConnection1.Close();
                oleDBConnection1.ConnectionString = str_c2;
                OleDbCommand command1 = new OleDbCommand(crCom, oleDBConnection1);
                oleDBConnection1.Open();
                // Runs the CREATE TABLE built by exportDataDbf; if the file already exists, this
                // throws into the catch below.
                command1.ExecuteNonQuery();
                oleDBConnection1.Close();

                OleDbCommand cmd2 = new OleDbCommand(selCom, oleDBConnection1);
                OleDbDataAdapter myDataAdapter1 = new OleDbDataAdapter(cmd2);
                // The command builder creates the INSERT from selCom, so the insert covers exactly
                // the columns in the select list.
                OleDbCommandBuilder cmbbuilder = new OleDbCommandBuilder(myDataAdapter1);
                try
                {
                    // Update writes only rows whose RowState is Added. Rows marked Unchanged, as
                    // after a Fill that accepts changes, are skipped, and the count check below
                    // catches that case.
                    myDataAdapter1.Update(ds, tablename);
                    DataSet tempds1 = new DataSet();
                    OleDbDataAdapter myDataAdapter11 = new OleDbDataAdapter("select * from " + tablename, oleDBConnection1);
                    
                    myDataAdapter11.Fill(tempds1);
                    // Example: 50 rows in ds and 0 read back sends all 50 through single inserts.
                    // If 20 were already written, the single inserts give 70, the counts still
                    // differ, and the ODBC rebuild runs.
                    if(tempds1.Tables[0].Rows.Count!=ds.Tables[tablename].Rows.Count)
                    {
                        Logger.INFO("Попытка построчного сохранения через OleDb: Update не сработал по неизвестной причине");
                        foreach (DataRow r in ds.Tables[tablename].Rows)
                        {

                            OleDbCommand cmd1 = new OleDbCommand();
                            string strFieldNames = "";
                            string strValues = "";
                            foreach (DataColumn c in ds.Tables[tablename].Columns)
                            {
                                strFieldNames+= String.Format("[{0}],",c.ColumnName);
                                if (r[c.ColumnName] != DBNull.Value)
                                {
                                    if (c.DataType == System.Type.GetType("System.String"))
                                    {
                                        strValues += "?,";
                                        // Line breaks are removed from strings only on this path;
                                        // the other writers keep them.
                                        cmd1.Parameters.AddWithValue("?", r[c.ColumnName].ToString().Replace("\r\n",""));
                                    }
                                    else if (c.DataType.ToString() == "System.DateTime")
                                    {
                                        DateTime dt = Convert.ToDateTime(r[c.ColumnName]);
                                        // Dates become ctod on the culture's short date string in
                                        // double quotes, so the time of day is lost.
                                        strValues += String.Format("ctod(\"{0}\"),", dt.ToShortDateString());
                                    }
                                    else
                                    {
                                        strValues += r[c.ColumnName].ToString().Replace(',', '.') + ",";
                                    }
                                }
                                else
                                {
                                    strValues += "null,";
                                }
                            }
                            strFieldNames = strFieldNames.TrimEnd(',');
                            strValues = strValues.TrimEnd(',');
                            cmd1.CommandText = String.Format("insert into {0}({1})values({2})",
                                tablename, strFieldNames, strValues);
                            cmd1.Connection = oleDBConnection1;

                            // Every row opens and closes the connection, so no command holds the
                            // table open between inserts.
                            oleDBConnection1.Open();
                            cmd1.ExecuteNonQuery();
                            oleDBConnection1.Close();
                        }
                        tempds1 = new DataSet();

                        myDataAdapter11.Fill(tempds1);
                        if (tempds1.Tables[0].Rows.Count != ds.Tables[tablename].Rows.Count)//если все таки ситуация с неопределенными ошибками, то пусть работает таким образом.
                        {
                            Logger.INFO("Запуск ОДБЦ: Выгруженная через OleDb таблица пуста");
                            FileInfo fi = new FileInfo(pathDbf + tablename+".dbf");
                            // The file is deleted first because SaveDS1 runs CREATE TABLE again,
                            // and that would fail while the table exists.
                            if (fi.Exists) fi.Delete();
                            SaveDS1(ds, t, crCom.Replace(" Y null", " Currency null"));
                        }
                    }
                }
                catch (OleDbException ex) { Logger.ERROR("Ошибка при выгрузке дбф", ex); oleDBConnection1.Close(); File.Delete(pathDbf + tablename + ".dbf"); throw; }
                catch (Exception ex) { Logger.ERROR("Ошибка при выгрузке дбф", ex); oleDBConnection1.Close(); File.Delete(pathDbf + tablename + ".dbf"); throw; }
            }
            catch (Exception ex) { throw (ex); }

            // The header byte 29 mark is set to 201, but the record bytes are copied unchanged,
            // unlike SaveDS1, which re-encodes them.
            string filepath = pathDbf + tablename + ".dbf";
            if (File.Exists(filepath))
            {
                FileStream fs = File.Open(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // CreateNew throws if a ".dbftmp" file of the same name is left over.
                FileStream fsTemp = File.Open(filepath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                byte[] head = new byte[32];
                fs.Read(head, 0, 31);
                int iFieldDescriptorSize = Convert.ToInt32(head[8] + 256 * head[9]) - 32;
                int iDataRecordSize = Convert.ToInt32(head[10] + 256 * head[11]);
                if (head[29] != 201)
                {
                    head[29] = 201;
                }
                //Записываем заголовок
                fsTemp.Write(head, 0, 31);
                head = new byte[iFieldDescriptorSize + 1];
                fs.Read(head, 0, iFieldDescriptorSize);
                fsTemp.Write(head, 0, iFieldDescriptorSize);
                //Записывем столбцы и данные
                head = new byte[iDataRecordSize + 1];
                int i;
                while ((i = fs.Read(head, 0, iDataRecordSize)) > 0)
                {
                    fsTemp.Write(head, 0, i);
                }

                fsTemp.Close();
                fs.Close();
            }
            // The original file is replaced with the rewritten copy; the last delete finds nothing
            // after a successful move.
            File.Delete(filepath);
            File.Move(filepath + "tmp", filepath);
            File.Delete(filepath + "tmp");

            Logger.DEBUG("Завершение выгрузки в стандартном режиме");
        }
    #endregion

    #region SaveDS - OleDB Update
    /// <summary>
    /// Creates the table and runs one adapter Update with no row-count check. Update errors are
    /// only logged, so the table may end up empty without the caller knowing. Only errors from
    /// opening or CREATE reach the caller.
    /// </summary>
    private void SaveDSMode1(DataSet ds, string tablename, string selCom, string crCom, string path, int t) 
        {
            Logger.DEBUG("Выгрузка через OleDB Update");
            Logger.DEBUG("Количество строк:" + ds.Tables[t].Rows.Count);
            try
            {
                string str_c1 = "Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                                "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                                "Encrypt Password=False";//Если работаем через OleDB
                string str_c2 = "Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                                "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                                "Encrypt Password=False";//Если работаем через OleDB
                OleDbConnection oleDBConnection1 = new OleDbConnection(str_c1);
                oleDBConnection1.Open();
                oleDBConnection1.Close();
                oleDBConnection1.ConnectionString = str_c2;
                OleDbCommand command1 = new OleDbCommand(crCom, oleDBConnection1);
                oleDBConnection1.Open();
                command1.ExecuteNonQuery();
                oleDBConnection1.Close();

                OleDbCommand cmd2 = new OleDbCommand(selCom, oleDBConnection1);
                OleDbDataAdapter myDataAdapter1 = new OleDbDataAdapter(cmd2);
                OleDbCommandBuilder cmbbuilder = new OleDbCommandBuilder(myDataAdapter1);
                try
                {
                    // Only rows in the Added state are inserted.
                    myDataAdapter1.Update(ds, tablename);
                    DataSet tempds1 = new DataSet();
                    OleDbDataAdapter myDataAdapter11 = new OleDbDataAdapter("select * from " + tablename, oleDBConnection1);

                    myDataAdapter11.Fill(tempds1);

                }
                catch (OleDbException ex) { Logger.ERROR("Ошибка при выгрузке дбф", ex); }
                catch (Exception ex) { Logger.ERROR("Ошибка при выгрузке дбф", ex); }
            }
            catch (Exception ex) { throw (ex); }
            // Same header rewrite as SaveDS; here the delete and move happen only when the file
            // exists.
            string filepath = pathDbf + tablename + ".dbf";
            if (File.Exists(filepath))
            {
                FileStream fs = File.Open(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                FileStream fsTemp = File.Open(filepath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                byte[] head = new byte[32];
                fs.Read(head, 0, 31);
                int iFieldDescriptorSize = Convert.ToInt32(head[8] + 256 * head[9]) - 32;
                int iDataRecordSize = Convert.ToInt32(head[10] + 256 * head[11]);
                if (head[29] != 201)
                {
                    head[29] = 201;
                }
                //Записываем заголовок
                fsTemp.Write(head, 0, 31);
                head = new byte[iFieldDescriptorSize + 1];
                fs.Read(head, 0, iFieldDescriptorSize);
                fsTemp.Write(head, 0, iFieldDescriptorSize);
                //Записывем столбцы и данные
                head = new byte[iDataRecordSize + 1];
                int i;
                while ((i = fs.Read(head, 0, iDataRecordSize)) > 0)
                {
                    fsTemp.Write(head, 0, i);
                }

                fsTemp.Close();
                fs.Close();
                File.Delete(filepath);
                File.Move(filepath + "tmp", filepath);
                File.Delete(filepath + "tmp");
            }

            Logger.DEBUG("Завершение выгрузки через OleDB Update");
        }
    #endregion

    #region SaveDS - OleDB each row OleDB
    /// <summary>
    /// Creates the table and always inserts through OLE DB one row at a time. Strings are bound as
    /// parameters, dates are written as whole OLE Automation numbers, and other values are written
    /// as literals with dots as decimal separators. Errors are logged and rethrown, and
    /// exportDataDbf does not catch them.
    /// </summary>
    private void SaveDSMode2(DataSet ds, string tablename, string selCom, string crCom, string path, int t) 
        {
            Logger.DEBUG("Выгрузка через OleDB Iteration");
            
            Logger.DEBUG("Количество строк:" + ds.Tables[t].Rows.Count);
            try
            {
                string str_c1 = "Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                                "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                                "Encrypt Password=False";//Если работаем через OleDB
                string str_c2 = "Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;" +
                                "Data Source=" + path + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
                                "Encrypt Password=False";//Если работаем через OleDB
                OleDbConnection oleDBConnection1 = new OleDbConnection(str_c1);
                oleDBConnection1.Open();
                oleDBConnection1.Close();
                oleDBConnection1.ConnectionString = str_c2;
                OleDbCommand command1 = new OleDbCommand(crCom, oleDBConnection1);
                oleDBConnection1.Open();
                command1.ExecuteNonQuery();
                oleDBConnection1.Close();

                // Rows are read from the table by name, so the name must match the one used in the
                // CREATE.
                foreach (DataRow r in ds.Tables[tablename].Rows) //Так как через ODBC некоторые типы данных не удается вставить - запишем их через OleDB
                {

                    OleDbCommand cmd1 = new OleDbCommand();
                    string strFieldNames = "";
                    string strValues = "";
                    foreach (DataColumn c in ds.Tables[tablename].Columns)
                    {
                        strFieldNames += String.Format("[{0}],", c.ColumnName);
                        if (r[c.ColumnName] != DBNull.Value)
                        {
                            if (c.DataType == System.Type.GetType("System.String"))
                            {
                                strValues += "?,";
                                cmd1.Parameters.AddWithValue("?", r[c.ColumnName].ToString());
                            }
                            else if (c.DataType.ToString() == "System.DateTime")
                            {
                                // The text before the first space is the date part in the current
                                // culture, so the time is dropped and the number is a whole day
                                // count.
                                DateTime dt = System.DateTime.Parse(r[c.ColumnName].ToString().Split(' ')[0]);
                                strValues += string.Format("{0},", dt.ToOADate());
                            }
                            else
                            {
                                strValues += r[c.ColumnName].ToString().Replace(',', '.') + ",";
                            }
                        }
                        else
                        {
                            strValues += "null,";
                        }
                    }
                    strFieldNames = strFieldNames.TrimEnd(',');
                    strValues = strValues.TrimEnd(',');
                    cmd1.CommandText = String.Format("insert into {0}({1})values({2})",
                        tablename, strFieldNames, strValues);
                    cmd1.Connection = oleDBConnection1;

                    // Each insert has its own open and close.
                    oleDBConnection1.Open();
                    cmd1.ExecuteNonQuery();
                    oleDBConnection1.Close();
                }
            }
            catch (OleDbException ex) { Logger.ERROR("Ошибка при выгрузке дбф", ex); throw; }
            catch (Exception ex) { Logger.ERROR("Ошибка при выгрузке дбф", ex); throw; }
            // Sets the header byte 29 mark to 201 without re-encoding the records, then replaces
            // the original with the copy.
            string filepath = pathDbf + tablename + ".dbf";
            if (File.Exists(filepath))
            {
                FileStream fs = File.Open(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                FileStream fsTemp = File.Open(filepath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                byte[] head = new byte[32];
                fs.Read(head, 0, 31);
                int iFieldDescriptorSize = Convert.ToInt32(head[8] + 256 * head[9]) - 32;
                int iDataRecordSize = Convert.ToInt32(head[10] + 256 * head[11]);
                if (head[29] != 201)
                {
                    head[29] = 201;
                }
                //Записываем заголовок
                fsTemp.Write(head, 0, 31);
                head = new byte[iFieldDescriptorSize + 1];
                fs.Read(head, 0, iFieldDescriptorSize);
                fsTemp.Write(head, 0, iFieldDescriptorSize);
                //Записывем столбцы и данные
                head = new byte[iDataRecordSize + 1];
                int i;
                while ((i = fs.Read(head, 0, iDataRecordSize)) > 0)
                {
                    fsTemp.Write(head, 0, i);
                }

                fsTemp.Close();
                fs.Close();
                File.Delete(filepath);
                File.Move(filepath + "tmp", filepath);
                File.Delete(filepath + "tmp");
            }
            Logger.DEBUG("Завершение выгрузки через OleDB Iteration");
        }
    #endregion


    #region SaveDS - ODBC Each row

    /// <summary>
    /// Inserts through the ODBC writer SaveDS1 with Currency in place of " Y", then runs the same
    /// header pass as the OLE DB writers.
    /// </summary>
    private void SaveDSMode3(DataSet ds, string tablename, string selCom, string crCom, string path, int t) //запись в dbf через odbc metod
    {
        Logger.DEBUG("Выгрузка через ODBC Iteration");
        
        Logger.DEBUG("Количество строк:" + ds.Tables[t].Rows.Count);
        // str_c is saved here and restored at the end, so the ODBC connection string is the same
        // after this method as before it.
        string strOldStrC = str_c;

        // SaveDS1 throws on failure, and nothing catches it here or in exportDataDbf.
        SaveDS1(ds, t, crCom.Replace(" Y null", " Currency null"));
        //Изменяем кодировку
        string filepath = pathDbf + tablename + ".dbf";
        // When SaveDS1 has already rewritten the file, its mark is 201, so this pass copies the
        // bytes again unchanged.
        if (File.Exists(filepath))
        {
            FileStream fs = File.Open(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            FileStream fsTemp = File.Open(filepath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
            byte[] head = new byte[32];
            fs.Read(head, 0, 31);
            int iFieldDescriptorSize = Convert.ToInt32(head[8] + 256 * head[9]) - 32;
            int iDataRecordSize = Convert.ToInt32(head[10] + 256 * head[11]);
            if (head[29] != 201)
            {
                head[29] = 201;
            }
            //Записываем заголовок
            fsTemp.Write(head, 0, 31);
            head = new byte[iFieldDescriptorSize + 1];
            fs.Read(head, 0, iFieldDescriptorSize);
            fsTemp.Write(head, 0, iFieldDescriptorSize);
            //Записывем столбцы и данные
            head = new byte[iDataRecordSize + 1];
            int i;
            while ((i = fs.Read(head, 0, iDataRecordSize)) > 0)
            {
                fsTemp.Write(head, 0, i);
            }

            fsTemp.Close();
            fs.Close();
            File.Delete(filepath);
            File.Move(filepath + "tmp", filepath);
            File.Delete(filepath + "tmp");
        }

        str_c = strOldStrC;
        Logger.DEBUG("Завершение выгрузки через ODBC Iteration");
    }
    #endregion

    }
}
