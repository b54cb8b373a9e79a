using System;
using System.Data;
using System.IO;
using System.Text;

namespace WebDKS
{
    /// <summary>
    /// Файлы документа: тексты (настройки, фильтры) по пути, таблицы и датасеты - в хранилище сессии (SerializerData)
    /// </summary>
    public static partial class DocumentFiles
    {
        public static void SaveTextToFile(string fileName, string folder, string text)
        {
            SaveTextToFile(fileName, folder, text, Encoding.UTF8);
        }

        public static void SaveTextToFile(string fileName, string folder, string text, Encoding encoding)
        {
            // Does nothing when the folder exists, so repeated saves work.
            Directory.CreateDirectory(folder);
            // Appends a separator only when the folder lacks one, so "data" and "data/" both give
            // "data/a.txt".
            string path = folder.EndsWith("/") || folder.EndsWith("\\") ? folder + fileName : folder + "/" + fileName;
            // A null text writes an empty file.
            File.WriteAllText(path, text ?? string.Empty, encoding);
        }

        /// <summary>
        /// Текст файла; пустая строка, если файла нет
        /// </summary>
        public static string GetTextFromFile(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static void SaveDTtoFile(DataTable table, string fileName)
        {
            SerializerData.SerializeData(fileName, table);
        }

        /// <summary>
        /// Таблица из файла; null, если ее нет
        /// </summary>
        public static DataTable LoadDTfromFile(string fileName)
        {
            // A stored object that is not a DataTable also gives null.
            return SerializerData.DeserializeData(fileName) as DataTable;
        }

        public static void SaveDStoFile(DataSet data, string fileName)
        {
            SerializerData.SerializeData(fileName, data);
        }

        public static DataSet LoadDSfromFile(string fileName)
        {
            return SerializerData.DeserializeData(fileName) as DataSet;
        }
    }
}
