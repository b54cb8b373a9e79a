/*
 * Loads an object's link, code, name and class code from the database into ObjectProperties, and
 * writes DataTable and DataSet objects to a compact binary file and reads them back. The
 * ObjectProperties constructor that takes an id runs an "obj" query, then a second query resolves
 * the class code from the class link. The static factories pick that constructor either directly
 * or after mapping a navigator link to an object. One factory keeps the result in WSCache under a
 * per-document key. SerializerData names files with a "dt_" or "ds_" prefix so the reader can tell
 * which format to parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Infragistics.WebUI.UltraWebGrid;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

using Keysystems.KeyCell.Utilities;

namespace WebDKS
{
    /// <summary>
    /// Свойства объекта
    /// </summary>
    [Serializable]
    public class ObjectProperties
    {
        private string _name;

        /// <summary>
        /// Наименование объекта
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _code;

        /// <summary>
        /// Код объекта
        /// </summary>
        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        private string _link;

        /// <summary>
        /// Ссылка объекта
        /// </summary>
        public string Link
        {
            get { return _link; }
            set { _link = value; }
        }

        /// <summary>
        /// Ссылка документа верхнего уровня в навигаторе
        /// </summary>
        private string _nav_link;

        public string NavLink
        {
            get { return _nav_link; }
            set { _nav_link = value; }
        }

        private string _node_tag;

        public string NodeTag
        {
            get { return _node_tag; }
            set { _node_tag = value; }
        }

        /// <summary>
        /// Код класса
        /// </summary>
        private string _class_code;
        public string ClassCode
        {
            get { return _class_code; }
            set { _class_code = value; }
        }

        /// <summary>
        /// Ссылка класса
        /// </summary>
        private string _class_link;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public ObjectProperties()
        {
            // Name, code and link start as null while the node tag starts as an empty string;
            // class code and class link stay null until the id-based constructor fills them.
            _name = _code = _link = null;
            _node_tag = "";
        }
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="link"></param>
        /// <param name="code"></param>
        /// <param name="name"></param>
        public ObjectProperties(string link, string code, string name)
        {
            _link = link;
            _code = code;
            _name = name;
            _node_tag = "";
        }
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="id"></param>
        public ObjectProperties(string id)
        {
            // Each missing level of the result (no DataSetInfo, no DataSet, no tables, no rows)
            // throws the same message, so callers cannot tell which level was empty.
            try
            {
                DataSetInfo dsi = SQLCommon.ExecuteDataSetByDataReader(string.Format("obj {0}", id));

                if (dsi == null) //--| Выход
                {
                    throw new Exception("Сервер не вернул данные.");
                }
                if (dsi.Data == null) //--| Выход
                {
                    throw new Exception("Сервер не вернул данные.");
                }
                if (dsi.Data.Tables.Count == 0) //--| Выход
                {
                    throw new Exception("Сервер не вернул данные.");
                }
                if (dsi.Data.Tables[0].Rows.Count == 0) //--| Выход
                {
                    throw new Exception("Сервер не вернул данные.");
                }

                // String.Format with "{0}" turns a DBNull or null column value into an empty
                // string, so after a successful load these fields are never null.
                _link = String.Format("{0}", dsi.Data.Tables[0].Rows[0]["LINK"]);
                _code = String.Format("{0}", dsi.Data.Tables[0].Rows[0]["CODE"]);
                _name = String.Format("{0}", dsi.Data.Tables[0].Rows[0]["NAME"]);
                //--| Ссылка класса
                _class_link = String.Format("{0}", dsi.Data.Tables[0].Rows[0]["LINK_CLASS"]);
                //--| Код класса
                _class_code = SQLCommon.ExecuteScalar(string.Format("select code from s_objects where link = {0}", _class_link));
            }
            catch (Exception e)
            {
                // Appends to whatever HelpLink already holds an HTML fragment naming the link
                // being loaded; if the failure came before the LINK column was read, _link is
                // still null and the bold part is empty.
                e.HelpLink += String.Format("<br>Ошибка при запросе свойств <b>{0}</b> ", _link);
                throw e;
            }
            // Reached only when loading succeeded, because the catch block always rethrows.
            _node_tag = "";
        }
  
        /// <summary>
        /// Получить свойства объекта
        /// </summary>
        /// <param name="sCode"></param>
        /// <returns></returns>
        public static ObjectProperties GetObjectProperty(string sCode)
        {
            // A numeric code is treated as a navigator link, anything else as an object id. For
            // example "125" goes through s_navigator first, while "ABC" is passed straight to the
            // constructor as "obj ABC".
            if (!Utils.IsNumber(sCode))
                return GetObjectPropertyByObjectLinkCode(sCode);

            return GetObjectPropertyByNavigatorLink(sCode);
        }

        /// <summary>
        /// Получить свойства объекта
        /// </summary>
        /// <param name="sLink"></param>
        /// <returns></returns>
        public static ObjectProperties GetObjectPropertyByObjectLinkCode(string sLink)
        {
            return new ObjectProperties(sLink);
        }

        /// <summary>
        /// Получить свойства объекта
        /// </summary>
        /// <param name="sNavLink"></param>
        /// <returns></returns>
        public static ObjectProperties GetObjectPropertyByNavigatorLink(string sNavLink)
        {
            // Looks up the object column of the s_navigator row with this link, then loads that
            // object through the id-based constructor, which does its own empty-result checks.
            string sSQL = String.Format("select object from s_navigator where link={0}", sNavLink);
            string sLink = SQLCommon.ExecuteScalar(sSQL);

            return new ObjectProperties(sLink);
        }

        /// <summary>
        /// Свойства документа, на который указывает ячейка (путь к местоположению)
        /// </summary>
        public static ObjectProperties ObjectPropertyByNavigatorLink(string sDocCode)
        {
            // Cache key is "Properties_" plus the document code, e.g. "Properties_125". Only this
            // path records the navigator link in NavLink; the other factories leave it null.
            ObjectProperties objProperty = WSCache.Get("Properties_" + sDocCode) as ObjectProperties;
            if (objProperty == null)
            {
                objProperty = GetObjectPropertyByNavigatorLink(sDocCode);
                objProperty.NavLink = sDocCode;

                WSCache.Set(objProperty, "Properties_" + sDocCode);
            }

            return objProperty;
        }
    }

    //--| Класс для работы с сериализацией объектов на диск
    public class SerializerData
    {
        /// <summary>
        /// Index 0 is the original row version and index 1 the current one; the iOff..iEnd ranges
        /// chosen per row state index into this array.
        /// </summary>
        private static readonly DataRowVersion[] _aryVer = new DataRowVersion[]
            {
                DataRowVersion.Original, 
                DataRowVersion.Current
            };

        /// <summary>
        /// Indexed by the integer value of TypeCode (Empty = 0 up to String = 18, with 17 unused),
        /// so a stored TypeCode maps back to a column type. Columns whose type reports
        /// TypeCode.Object become object columns on reading.
        /// </summary>
        private static readonly Type[] _TypeMap = new Type[]
            {
                null, // TypeCode.Empty
                typeof(object),
                null, // TypeCode.DBNull
                typeof(bool),
                typeof(char),
                typeof(sbyte),
                typeof(byte),
                typeof(short),
                typeof(ushort),
                typeof(int),
                typeof(uint),
                typeof(long),
                typeof(ulong),
                typeof(float),
                typeof(double),
                typeof(decimal),
                typeof(DateTime),
                null, // no TypeCode
                typeof(string),
            };

        /// <summary>
        /// Сериализация таблицы
        /// </summary>
        /// <param name="fileName"> </param>
        /// <param name="data"> </param>
        public static void SerializeData(String fileName, object data)
        {
            // The check compares exact types, so a class derived from DataTable or DataSet is
            // rejected. A null argument fails on GetType with NullReferenceException before the
            // try block.
            if (data.GetType() != typeof(DataTable) && data.GetType() != typeof(DataSet))
            {
                throw new Exception("Метод SerializeData() предназначен только для таблиц и датасетов");
            }

            // For example a table saved as "orders" goes to "dt_orders" and a dataset to
            // "ds_orders"; DeserializeData depends on this prefix to choose the reader.
            fileName = String.Format("{0}_{1}", data.GetType() == typeof(DataTable) ? "dt" : "ds", fileName);
            
            try
            {
                // FileMode.Create replaces any existing file. Any failure inside is rethrown as a
                // new exception that carries only the prefixed name and not the original error.
                using (FileStream fs = new FileStream(WSCache.Path(fileName), FileMode.Create, FileAccess.ReadWrite))
                {
                    if (data.GetType() == typeof(DataTable))
                    {
                        SerializeDataTable(fs, data as DataTable);
                    }
                    else
                    {
                        SerializeDataSet(fs, data as DataSet);
                    }
                    fs.Close();
                }
            }
            catch (Exception)
            {
                throw new Exception(String.Format("Ошибка сериализации объекта в файл [{0}]", fileName));
            }
        }

        /// <summary>
        /// Десериализация таблицы
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Object DeserializeData(String fileName)
        {
            // The table file is checked before the dataset file, so if both "dt_" and "ds_" files
            // exist for a name, the table wins. If neither exists the method returns null rather
            // than throwing.
            if (Utils.IsStringEmpty(fileName))
            {
                throw new Exception("Не определено имя файла");
            }

            String objFilename = "";
            String objType = "dt";

            //--| Проверяем наличие таблицы
            String serName = WSCache.Path(String.Format("{0}_{1}", objType, fileName));

            objFilename = File.Exists(serName) ? serName : objFilename;

            if (Utils.IsStringEmpty(objFilename))
            {
                //--| Проверяем наличие датасета
                objType = "ds";
                serName = WSCache.Path(String.Format("{0}_{1}", objType, fileName));
                objFilename = File.Exists(serName) ? serName : objFilename;
            }

            if (Utils.IsStringEmpty(objFilename))
            {
                return null;
            }

            try
            {
                using (FileStream fs = new FileStream(objFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Object data;
                    // The dataset branch returns from inside the using block, so the stream is
                    // still disposed on that path.
                    if (Utils.IsStringsEqual(objType, "dt"))
                    {
                        //--| Это таблица
                        data = DeserializeTable(fs);
                    }
                    else
                    {
                        //--| Это датасет
                        return DeserializeDataSet(fs);
                    }
                    fs.Close();
                    return data;
                }
            }
            catch (Exception)
            {
                // Any read failure, including a corrupt or truncated file, is reported with the
                // resolved path.
                throw new Exception(String.Format("Ошибка десериализации объекта из файла [{0}]", objFilename));
            }
        }

        /// <summary>
        /// Сериализация датасета
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="ds"></param>
        public static void SerializeDataSet(Stream stream, DataSet ds)
        {
            // Writes the dataset name, then the table count, then each table back to back in the
            // SerializeDataTable layout. DeserializeDataSet reads them in exactly this order.
            BinaryWriter bw = new BinaryWriter(stream);

            DataTableCollection tables = ds.Tables;

            bw.Write(ds.DataSetName);
            bw.Write(tables.Count);

            foreach (DataTable dt in tables)
            {
                SerializeDataTable(bw, dt);
            }
        }

        /// <summary>
        /// Сериализация таблицы
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="dt"></param>
        public static void SerializeDataTable(BinaryWriter bw, DataTable dt)
        {
            // Layout: table name, column count, then each column's name and TypeCode as an int,
            // then a bitmask of AllowDBNull flags, then the row count, then for each row a state
            // byte followed by one or two version blocks. Each block holds a null bitmask and the
            // non-null values in column order.
            DataColumnCollection columns = dt.Columns;
            int iColCount = columns.Count;
            TypeCode[] aryType = new TypeCode[iColCount];
            bool[] aryNulls = new bool[iColCount];

            bw.Write(dt.TableName);
            bw.Write(iColCount);

            for (int ic = 0; ic < iColCount; ic++)
            {
                DataColumn col = columns[ic];
                TypeCode tc = Type.GetTypeCode(col.DataType);
                aryType[ic] = tc;
                bw.Write(col.ColumnName);
                bw.Write((int)tc);
                aryNulls[ic] = col.AllowDBNull;
            }

            BitArray ba = new BitArray(aryNulls);
            // A mask takes (columns + 7) / 8 bytes; with 10 columns that is 2 bytes, and bit i
            // lands in byte i/8 at bit i%8.
            byte[] baData = new byte[(iColCount + 7) / 8];
            ba.CopyTo(baData, 0);
            bw.Write(baData);

            bw.Write(dt.Rows.Count);
            foreach (DataRow dr in dt.Rows)
            {
                // Unchanged (0) and Deleted (1) write only the Original version, since a deleted
                // row has no Current values. Added (2) writes only Current, since it has no
                // Original. Modified (3) writes Original then Current. Detached or other states
                // throw.
                byte bRowState = 0;
                DataRowState drs = dr.RowState;
                int iOff, iEnd;
                switch (drs)
                {
                    case DataRowState.Unchanged:
                        {
                            iOff = 0;
                            iEnd = 0;
                            bRowState = 0;
                            break;
                        }
                    case DataRowState.Deleted:
                        {
                            iOff = 0;
                            iEnd = 0;
                            bRowState = 1;
                            break;
                        }
                    case DataRowState.Added:
                        {
                            iOff = 1;
                            iEnd = 1;
                            bRowState = 2;
                            break;
                        }
                    case DataRowState.Modified:
                        {
                            iOff = 0;
                            iEnd = 1;
                            bRowState = 3;
                            break;
                        }
                    default:
                        {
                            throw new
                                ApplicationException("Недопустимое состояние строки: " + drs.ToString());
                        }
                }

                bw.Write(bRowState);
                for (int ist = iOff; ist <= iEnd; ist++)
                {
                    DataRowVersion ver = _aryVer[ist];
                    // The same BitArray is reused for every version, so it must be cleared first
                    // or null flags from the previous version would carry over.
                    ba.SetAll(false);
                    for (int ic = 0; ic < iColCount; ic++)
                    {
                        if (dr[ic, ver] == DBNull.Value)
                        {
                            ba.Set(ic, true);
                        }
                    }
                    ba.CopyTo(baData, 0);
                    bw.Write(baData);

                    for (int ic = 0; ic < iColCount; ic++)
                    {
                        // Only non-null values are written, so the reader needs the null mask just
                        // read to know which columns have data in the stream.
                        object o = dr[ic, ver];
                        if (o != DBNull.Value)
                        {
                            switch (aryType[ic])
                            {
                                case TypeCode.Boolean: bw.Write((bool)o); break;
                                case TypeCode.Char: bw.Write((char)o); break;
                                case TypeCode.SByte: bw.Write((sbyte)o); break;
                                case TypeCode.Byte: bw.Write((byte)o); break;
                                case TypeCode.Int16: bw.Write((short)o); break;
                                case TypeCode.UInt16: bw.Write((ushort)o); break;
                                case TypeCode.Int32: bw.Write((int)o); break;
                                case TypeCode.UInt32: bw.Write((uint)o); break;
                                case TypeCode.Int64: bw.Write((long)o); break;
                                case TypeCode.UInt64: bw.Write((ulong)o); break;
                                case TypeCode.Single: bw.Write((float)o); break;
                                case TypeCode.Double: bw.Write((double)o); break;
                                case TypeCode.Decimal: bw.Write((decimal)o); break;
                                // DateTime is stored as a Windows file time (Int64); ToFileTime
                                // throws for dates before 1601. The reader's FromFileTime returns
                                // local time, so the original Kind is not kept.
                                case TypeCode.DateTime: bw.Write(((DateTime)o).ToFileTime()); break;
                                case TypeCode.String: bw.Write((string)o); break;
                                // Types without a case, such as columns reporting TypeCode.Object,
                                // are written as their ToString text and read back through
                                // Convert.ChangeType on that string.
                                default: bw.Write(o.ToString()); break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Сериализация таблицы в стрим
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="dt"></param>
        public static void SerializeDataTable(Stream stream, DataTable dt)
        {
            // The BinaryWriter is not disposed, so the caller's stream stays open afterwards.
            BinaryWriter bw = new BinaryWriter(stream);

            SerializeDataTable(bw, dt);
        }

        /// <summary>
        /// Десериализация таблицы
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        public static DataTable DeserializeTable(BinaryReader br)
        {
            // BeginLoadData suspends notifications, index maintenance and constraints until
            // EndLoadData at the end.
            DataTable dt = new DataTable(br.ReadString());
            dt.BeginLoadData();
            int iColCount = br.ReadInt32();

            dt.MinimumCapacity = iColCount;
            TypeCode[] aryType = new TypeCode[iColCount];
            for (int ic = 0; ic < iColCount; ic++)
            {
                string sName = br.ReadString();
                TypeCode tc = (TypeCode)br.ReadInt32();
                aryType[ic] = tc;
                // The stored TypeCode value indexes _TypeMap directly to rebuild the column type.
                Type theType = _TypeMap[(int)tc];
                DataColumn col = new DataColumn(sName, theType);

                dt.Columns.Add(col);
            }

            // The AllowDBNull mask has to be read here even though only its length matters for
            // what follows, otherwise every later read would be shifted.
            int iBaLength = (iColCount + 7) / 8;
            byte[] buffer = new byte[iBaLength];
            br.Read(buffer, 0, iBaLength);
            BitArray ba = new BitArray(buffer);
            ba.Length = iColCount;
            bool[] aryNulls = new bool[iColCount];
            ba.CopyTo(aryNulls, 0);

            int iRowCount = br.ReadInt32();
            DataRowCollection rows = dt.Rows;
            for (int ir = 0; ir < iRowCount; ir++)
            {
                // Mirrors the writer's mapping; any byte other than 0 to 3 means the stream is not
                // in this format and loading stops.
                byte bRowState = br.ReadByte();
                int iOff, iEnd;
                DataRowState drs;

                switch (bRowState)
                {
                    case 0:
                        {
                            iOff = 0;
                            iEnd = 0;
                            drs = DataRowState.Unchanged;
                            break;
                        }
                    case 1:
                        {
                            iOff = 0;
                            iEnd = 0;
                            drs = DataRowState.Deleted;
                            break;
                        }
                    case 2:
                        {
                            iOff = 1;
                            iEnd = 1;
                            drs = DataRowState.Added;
                            break;
                        }
                    case 3:
                        {
                            iOff = 0;
                            iEnd = 1;
                            drs = DataRowState.Modified;
                            break;
                        }
                    default:
                        throw new ApplicationException(
                            "Недопустимое состояние строки. Сбой при загрузке.");
                }

                // The row is added before filling so the state changes below apply to a row in the
                // table. Added rows (iOff = 1) never hit AcceptChanges and stay Added. Unchanged
                // and Deleted rows are accepted after the Original block. Modified rows are
                // accepted, reopened for edit and given the Current block, which EndEdit then
                // marks as Modified.
                DataRow dr = dt.NewRow();
                rows.Add(dr);
                dr.BeginEdit();
                for (int ist = iOff; ist <= iEnd; ist++)
                {
                    br.Read(buffer, 0, iBaLength);
                    // Each version block starts with its own null mask, which reuses the buffer
                    // sized from the column count.
                    ba = new BitArray(buffer);
                    //--| Загрузка столбцов
                    for (int ic = 0; ic < iColCount; ic++)
                    {
                        if (ba.Get(ic))
                        {
                            dr[ic] = DBNull.Value;
                        }
                        else
                        {
                            switch (aryType[ic])
                            {
                                case TypeCode.Boolean: dr[ic] = br.ReadBoolean(); break;
                                case TypeCode.Char: dr[ic] = br.ReadChar(); break;
                                case TypeCode.SByte: dr[ic] = br.ReadSByte(); break;
                                case TypeCode.Byte: dr[ic] = br.ReadByte(); break;
                                case TypeCode.Int16: dr[ic] = br.ReadInt16(); break;
                                case TypeCode.UInt16: dr[ic] = br.ReadUInt16(); break;
                                case TypeCode.Int32: dr[ic] = br.ReadInt32(); break;
                                case TypeCode.UInt32: dr[ic] = br.ReadUInt32(); break;
                                case TypeCode.Int64: dr[ic] = br.ReadInt64(); break;
                                case TypeCode.UInt64: dr[ic] = br.ReadUInt64(); break;
                                case TypeCode.Single: dr[ic] = br.ReadSingle(); break;
                                case TypeCode.Double: dr[ic] = br.ReadDouble(); break;
                                case TypeCode.Decimal: dr[ic] = br.ReadDecimal(); break;
                                case TypeCode.DateTime: dr[ic] = DateTime.FromFileTime(br.ReadInt64()); break;
                                case TypeCode.String: dr[ic] = br.ReadString(); break;
                                // Convert.ChangeType turns the stored ToString text back into the
                                // column's type code; for TypeCode.Object the string itself is
                                // kept.
                                default: dr[ic] = Convert.ChangeType(br.ReadString(), aryType[ic]); break;
                            }
                        }
                    }
                    if (ist == 0)
                    {
                        dr.AcceptChanges();
                        if (iEnd > 0)
                        {
                            dr.BeginEdit();
                        }
                    }
                }
                // A deleted row is loaded as Unchanged first and then deleted, so it ends in the
                // Deleted state with its Original values still available.
                if (drs == DataRowState.Deleted)
                {
                    dr.Delete();
                }
                dr.EndEdit();
            }
            dt.EndLoadData();
            return dt;
        }

        /// <summary>
        /// Десериализация таблицы из стрима
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static DataTable DeserializeTable(Stream stream)
        {
            // The BinaryReader is not disposed, so the stream stays open for the caller.
            BinaryReader br = new BinaryReader(stream);

            return DeserializeTable(br);
        }
    
        /// <summary>
        /// Десериализация датасета из стрима
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static DataSet DeserializeDataSet(Stream stream)
        {
            // Reads the dataset name and table count, then calls DeserializeTable on the same
            // reader for each table, so the tables must follow each other exactly as
            // SerializeDataSet wrote them.
            BinaryReader br = new BinaryReader(stream);

            DataSet ds = new DataSet(br.ReadString());
            
            int iCount = br.ReadInt32();
            
            for (int i = 0; i < iCount; i++)
            {
                DataTable dt = DeserializeTable(br);
                ds.Tables.Add(dt);
            }

            return ds;
        }
    }
}
