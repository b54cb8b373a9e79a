/*
 * Stores and retrieves per-session objects in a backend chosen by the CACHE_MODE app setting:
 * session state, the application-wide ASP.NET Cache keyed by session ID, and files in a
 * per-session folder. Get mirrors the mode used by Set, and on a miss it refills the faster store
 * from the slower one. DataTable and DataSet files go through SerializerData; other objects use
 * BinaryFormatter with a surrogate selector that is built once per session. SaveToCache,
 * LoadFromCache and ClearCache work on a caller-given folder with names hashed from parameters.
 * Every session-based path needs HttpContext.Current with session state enabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Configuration;
using System.IO;
using System.Web;

namespace WebDKS
{
    public class WSCache
    {
        /// <summary>
        /// Read on every call. A missing setting gives Convert.ToInt32(null) = 0, which means
        /// session-only mode; a non-numeric value throws FormatException.
        /// </summary>
        public static int CacheMode
        {
            get
            {
                return Convert.ToInt32(ConfigurationManager.AppSettings["CACHE_MODE"]);
            }
        }

        /// <summary>
        /// Returns the unnormalized path, and creates the session folder on first use. A key such
        /// as "..\x" resolves outside the folder and throws ArgumentException.
        /// </summary>
        public static string Path(string cacheKey)
        {
            string tempFolder = string.Format(@"{0}\\DATA\SESSIONS\{1}", UserID.TempFolder, HttpContext.Current.Session.SessionID);
            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);
            string filePath = string.Format("{0}/{1}", tempFolder, cacheKey);
            // The trailing separator stops a sibling folder whose name merely starts with the
            // session ID (for example "abc" versus "abcd") from passing the prefix test.
            string baseFull = System.IO.Path.GetFullPath(tempFolder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            string fileFull = System.IO.Path.GetFullPath(filePath);
            if (!fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Недопустимый ключ кеша", "cacheKey");
            return filePath;
        }

        /// <summary>
        /// Сохранить объект в кеше
        /// </summary>
        /// <param name="obj">объект</param>
        /// <param name="cacheKey">строка, последняя часть имени файла</param>
        public static void Set(object obj, string cacheKey)
        {
            // Modes 0 to 4 are handled; any other value stores nothing and raises no error. A null
            // obj clears the entry in whichever stores the mode uses.
            int cacheMode = CacheMode;
            switch (cacheMode)
            {
                case 0:
                    //Кэшируем только в Session
                    HttpContext.Current.Session[cacheKey] = obj;
                    break;
                case 1:
                    //Кэшируем только в Session и в файл на сервер
                    HttpContext.Current.Session[cacheKey] = obj;
                    SerializeObjectToFile(cacheKey, obj);
                    break;
                case 2:
                    //Кэшируем только в Cache и в файл на сервер
                    string sessionCacheKey = GetFullCacheKey(HttpContext.Current, cacheKey);
                    // Null is removed rather than assigned because the Cache indexer rejects null
                    // values with ArgumentNullException.
                    if (obj == null)
                        HttpContext.Current.Cache.Remove(sessionCacheKey);
                    else
                        HttpContext.Current.Cache[sessionCacheKey] = obj;
                    SerializeObjectToFile(cacheKey, obj);
                    break;
                case 3:
                    //Кэшируем только в file на сервер
                    SerializeObjectToFile(cacheKey, obj);
                    break;
                case 4:
                    //Кэшируем в Session и в Cache
                    string fullCacheKey = GetFullCacheKey(HttpContext.Current, cacheKey);
                    if (obj == null)
                        HttpContext.Current.Cache.Remove(fullCacheKey);
                    else
                        HttpContext.Current.Cache[fullCacheKey] = obj;
                    HttpContext.Current.Session[cacheKey] = obj;
                    break;
            }
        }

        /// <summary>
        /// Must run under the same CACHE_MODE as the Set call, or it looks in a different store.
        /// Unknown modes return null.
        /// </summary>
        public static object Get(string cacheKey, HttpContext context)
        {
            int cacheMode = CacheMode;
            switch (cacheMode)
            {
                case 0:
                    //Кэшируем только в Session
                    return context.Session[cacheKey];
                case 1:
                    //Кэшируем только в Session и в файл на сервер
                    return context.Session[cacheKey] ?? (context.Session[cacheKey] = DeserializedObjectFromFile(cacheKey));
                case 2:
                    //Кэшируем только в Cache и в файл на сервер
                    {
                        string sessionCacheKey = GetFullCacheKey(context, cacheKey);
                        object cached = context.Cache[sessionCacheKey];
                        if (cached == null)
                        {
                            // Only a non-null file result is put into the Cache, so a missing file
                            // is read again on the next call.
                            cached = DeserializedObjectFromFile(cacheKey);
                            if (cached != null)
                                context.Cache[sessionCacheKey] = cached;
                        }
                        return cached;
                    }
                case 3:
                    //Кэшируем только в file на сервер
                    return DeserializedObjectFromFile(cacheKey);
                case 4:
                    {
                    //Кэшируем в Session и в Cache
                    string fullCacheKey = GetFullCacheKey(context, cacheKey);
                    // Without a session, fullCacheKey is null and the Session check fails, so the
                    // result is null. A Cache miss is repaired from session when session holds a
                    // value.
                    object result = string.IsNullOrEmpty(fullCacheKey) ? null : context.Cache[fullCacheKey];
                    if (result == null && context.Session != null)
                    {
                        result = context.Session[cacheKey];
                        if(fullCacheKey != null && result != null)   
                            context.Cache[fullCacheKey] = result;
                    }
                    return result;
                }
                default:
                    return null;
            }
        }

        public static object Get(string cacheKey)
        {
            return Get(cacheKey, HttpContext.Current);
        }

        /// <summary>
        /// Returns null when there is no session. Removing \ / : . and , turns session "s1" with
        /// key "a/b.c" into "s1~abc"; keys that differ only in those characters therefore share one
        /// Cache entry.
        /// </summary>
        private static string GetFullCacheKey(HttpContext context, string cacheKey)
        {
            if (context.Session == null)
                return null;

            string sessionId = context.Session.SessionID;
            string fullCacheKey = string.Format("{0}~{1}", sessionId, cacheKey.Replace(@"\", string.Empty).Replace("/", string.Empty).Replace(":", string.Empty).Replace(".", string.Empty).Replace(",", string.Empty));

            return fullCacheKey;
        }

        /// <summary>
        /// Сериализовать объект в файл
        /// </summary>
        public static void SerializeObjectToFile(string fileName, object obj)
        {
            // Null deletes the plain file and both the dt_ and ds_ variants; File.Delete does not
            // throw for a file that does not exist.
            if (obj == null)
            {
                File.Delete(Path(fileName));
                File.Delete(Path(string.Format("dt_{0}", fileName)));
                File.Delete(Path(string.Format("ds_{0}", fileName)));
                return;
            }
            // The check is for the exact type, so subclasses of DataTable or DataSet take the
            // BinaryFormatter path.
            if (obj.GetType() == typeof(DataTable) || obj.GetType() == typeof(DataSet))
            {
                SerializerData.SerializeData(fileName, obj);
                return;
            }
            IFormatter serializer = new BinaryFormatter();
            var surrogateSelector = GetSurrogateSelector();
            serializer.SurrogateSelector = surrogateSelector;

            // FileMode.Create overwrites any earlier file with the same key.
            using (var objStream = new FileStream(Path(fileName), FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(objStream, obj);
                objStream.Close();
            }
        }

        /// <summary>
        /// Десиализовать объект из файла
        /// </summary>
        public static object DeserializedObjectFromFile(string fileName)
        {
            // Files with the dt_ or ds_ prefix take precedence over the plain file. Returns null
            // when no file exists.
            if (File.Exists(Path(string.Format("dt_{0}", fileName))) || File.Exists(Path(string.Format("ds_{0}", fileName))))
                return SerializerData.DeserializeData(fileName);

            IFormatter serializer = new BinaryFormatter();
            var surrogateSelector = GetSurrogateSelector();
            serializer.SurrogateSelector = surrogateSelector;
            string filePath = Path(fileName);
            if (!File.Exists(filePath))
                return null;
            using (var cachedObjects = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var obj = serializer.Deserialize(cachedObjects);
                cachedObjects.Close();
                return obj;
            }
        }

        /// <summary>
        /// Built once per session and kept in Session["SurrogateSelector"]. The scan covers
        /// serializable classes in the executing assembly whose namespace matches WebBudget per
        /// Utils.IsStringsEqual, and registers SerializationSurrogate for those with a serializable
        /// field of exact type DataTable or DataSet.
        /// </summary>
        public static SurrogateSelector GetSurrogateSelector()
        {
            if (HttpContext.Current.Session["SurrogateSelector"] != null)
                return HttpContext.Current.Session["SurrogateSelector"] as SurrogateSelector;
            var ss = new SurrogateSelector();
            Type[] types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
            foreach (Type type in types)
            {
                if (type.IsClass && type.IsSerializable && Utils.IsStringsEqual(type.Namespace, "WebBudget"))
                {
                    bool test = false;
                    var q = FormatterServices.GetSerializableMembers(type);
                    foreach (var info in q)
                    {
                        // The cast holds because GetSerializableMembers returns fields.
                        if (((System.Reflection.FieldInfo)info).FieldType == typeof(DataTable) || ((System.Reflection.FieldInfo)info).FieldType == typeof(DataSet))
                        {
                            test = true;
                            break;
                        }
                    }
                    if (test)
                        ss.AddSurrogate(type, new StreamingContext(StreamingContextStates.All), new SerializationSurrogate());
                }
            }
            HttpContext.Current.Session["SurrogateSelector"] = ss;
            return ss;
        }

        /// <summary>
        /// Parameters are joined with no separator, so ("ab","c") and ("a","bc") give the same
        /// name. The string hash is formatted as eight hex digits; a hash of -1 becomes "FFFFFFFF".
        /// </summary>
        public static string GetCacheFileName(params string[] parameters)
        {
            string filename = "";
            foreach (var param in parameters)
            {
                filename += param;
            }
            return string.Format("{0:X8}", filename.GetHashCode());
        }

        /// <summary>
        /// Creates the folder if it is missing and returns the written file name. Any exception,
        /// from the folder, the file or the serializer, returns null.
        /// </summary>
        public static string SaveToCache(object obj, string path, params string[] parameters)
        {
            try
            {
                IFormatter serializer = new BinaryFormatter();
                var surrogateSelector = GetSurrogateSelector();
                serializer.SurrogateSelector = surrogateSelector;

                DirectoryInfo dirInfo = new DirectoryInfo(path);
                if (!dirInfo.Exists)
                    dirInfo.Create();

                string filename = string.Format("{0}/{1}", path, GetCacheFileName(parameters));
                using (var objStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(objStream, obj);
                    objStream.Close();
                }

                return filename;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Computes the same name as SaveToCache. A missing file and a failed read both return
        /// null, so the caller cannot tell them apart.
        /// </summary>
        public static object LoadFromCache(string path, params string[] parameters)
        {
            try
            {
                IFormatter serializer = new BinaryFormatter();
                var surrogateSelector = GetSurrogateSelector();
                serializer.SurrogateSelector = surrogateSelector;
                string filename = string.Format("{0}/{1}", path, GetCacheFileName(parameters));
                if (!File.Exists(filename))
                    return null;
                using (var cachedObjects = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    var obj = serializer.Deserialize(cachedObjects);
                    cachedObjects.Close();
                    return obj;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes only the top-level files, leaving subfolders in place; a missing folder does
        /// nothing.
        /// </summary>
        public static void ClearCache(string path)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            if (!dirInfo.Exists)
                return;
            FileInfo[] files = dirInfo.GetFiles();
            foreach (FileInfo file in files)
                file.Delete();
        }
    }
}
