using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;

namespace WebDKS
{
    /// <summary>
    /// Holds the list of online users as one encrypted line in a file. The line is the
    /// DefaultConnectionsListMessage header followed by "name," for each user. Every read checks
    /// for the header, so a file that decrypts to anything else counts as broken.
    /// </summary>
    public class ConnectionsList
    {
        /// <summary>
        /// Новое значение списка подключений (пустой список, заполняется добавлением имен пользователей)
        /// </summary>
        public const string DefaultConnectionsListMessage = "Online svod-web users:";

        /// <summary>
        /// Файл со списком подключений
        /// </summary>
        private static string ConnectionsListFileName
        {
            get
            {
                try
                {
                    // If UserID.TempFolder throws, the path falls back to a fixed local file, so
                    // reads and writes still have a target.
                    return string.Format(@"{0}/systemcache", UserID.TempFolder);
                }
                catch (Exception)
                {
                    return @"c:\cl";
                }
            }
        }

        /// <summary>
        /// Ключ шифрования
        /// </summary>
        private static byte[] Key
        {
            get
            {
                // DES needs exactly 8 key bytes. A file written with one key cannot be read with
                // another, and GetConnectionsList then reports the list as broken.
                byte[] key = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
                return key;
            }
        }

        /// <summary>
        /// Значение вектора инициализации
        /// </summary>
        private static byte[] IV
        {
            get
            {
                // The IV must also be 8 bytes, the DES block size. It returns the same bytes as
                // Key.
                byte[] key = Key;
                return key;
            }
        }

        /// <summary>
        /// Количество подключений
        /// </summary>
        public static int Length
        {
            get
            {
                // The bare header has no comma, so Split would count it as one entry. Hence the
                // special case for zero.
                if (GetConnectionsList().Equals(DefaultConnectionsListMessage))
                    return 0;

                // Each GetConnectionsList call decrypts the file again. With "Online svod-web
                // users:a,b," Split gives "Online svod-web users:a" and "b", and the trailing
                // empty entry is dropped: 2 users.
                return GetConnectionsList().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }
        }

        /// <summary>
        /// Проверка, находится ли текущий пользователь в списке подключений
        /// </summary>
        /// <returns></returns>
        public static bool TestCollation()
        {
            // With no cached UserID the current user counts as not connected.
            UserID uid = WSCache.Get("uid") as UserID;

            if (uid == null)
                return false;

            if (GetUserState(uid.Name) == UserState.Online)
                return true;

            return false;
        }

        /// <summary>
        /// Выдача состояния пользователя
        /// </summary>
        /// <param name="name">Имя пользователя</param>
        /// <returns>Состояние подключения пользователя</returns>
        public static UserState GetUserState(string name)
        {
            try
            {
                // A broken or unreadable list throws here and yields Error, not Offline.
                string pp = GetConnectionsList();

                // This is a plain substring search over the whole decrypted line, header included.
                if (pp.IndexOf(name) != -1)
                    return UserState.Online;
                else
                    return UserState.Offline;
            }
            catch
            {
                return UserState.Error;
            }
        }

        /// <summary>
        /// Проверка целостности файла ConnectionsListFileName
        /// </summary>
        /// <returns>Да, если с файлом все в порядке</returns>
        public static bool IsConnectionsListValid()
        {
            // GetConnectionsList throws when the header is missing, so this returns true or
            // throws. Callers must catch.
            return GetConnectionsList().StartsWith(DefaultConnectionsListMessage);
        }

        /// <summary>
        /// Добавление имени пользователя в список подключений
        /// </summary>
        /// <param name="name">Имя пользователя</param>
        /// <returns>Результат работы</returns>
        public static string AddUserToConnectionsList(string name)
        {
            try
            {
                string connectionsList = GetConnectionsList();

                // The name is appended with no duplicate check, so adding a user twice stores the
                // name twice. The whole file is then rewritten.
                connectionsList += name + ",";
                EncryptTextToFile(connectionsList, ConnectionsListFileName);

                return Errors.ERROR_OK;
            }
            catch
            {
                Logger.ERROR(string.Format("AddUserToConnectionsList error "));
                return Errors.ERROR_CONNLIST_ADD;
            }
        }

        /// <summary>
        /// Удаление имени пользователя из списка подключений
        /// </summary>
        /// <param name="uid">Пользователь</param>
        /// <returns>Результат работы</returns>
        public static string RemoveUserFromConnectionsList(UserID uid)
        {
            try
            {
                // This edits the file under the user's own TempFolderS, not
                // ConnectionsListFileName.
                string filename = string.Format(@"{0}/systemcache", uid.TempFolderS);
                string connectionsList = DecryptTextFromFile(filename);
                // Replace removes every occurrence of "name,", so a name that was added twice is
                // removed fully in one call.
                string newConnectionsList = connectionsList.Replace(string.Format("{0},", uid.Name), "");

                EncryptTextToFile(newConnectionsList, filename);

                connectionsList = DecryptTextFromFile(filename);

                return Errors.ERROR_OK;
            }
            catch
            {
                return Errors.ERROR_CONNLIST_REMOVE;
            }
        }

        /// <summary>
        /// Выдача списка подключений 
        /// </summary>
        /// <returns>Пользователи в строку</returns>
        public static string GetConnectionsList()
        {
            // DecryptTextFromFile returns null on a cryptographic or access error. StartsWith then
            // throws NullReferenceException instead of the exception below.
            string connectionsList = DecryptTextFromFile(ConnectionsListFileName);

            if (!connectionsList.StartsWith(DefaultConnectionsListMessage))
            {
                Logger.ERROR("Список подключений битый (некорректно расшифрован)");
                throw new Exception("Ошибка чтения списка подключений");
            }

            return connectionsList;
        }

        /// <summary>
        /// Создание списка подключений (по умолчанию пустой с именем о принадлежности)
        /// </summary>
        /// <returns>Результат работы</returns>
        public static string CreateConnectionsList()
        {
            try
            {
                // The new file holds only the header, so every user reads as Offline until added
                // again.
                if (File.Exists(ConnectionsListFileName))
                    File.Delete(ConnectionsListFileName);

                EncryptTextToFile(DefaultConnectionsListMessage, ConnectionsListFileName);

                Logger.INFO("Создан список подключений");

                return Errors.ERROR_OK;
            }
            catch
            {
                Logger.ERROR("Ошибка создания списка подключений");
                return Errors.ERROR_CONNLIST_CREATION;
            }
        }

        /// <summary>
        /// Удаление списка подключений (при запуске)
        /// </summary>
        public static void DeleteConnectionsList()
        {
            try
            {
                if (File.Exists(ConnectionsListFileName))
                    File.Delete(ConnectionsListFileName);
            }
            catch (Exception e)
            {
                 Logger.ERROR("DeleteConnectionsList error: " + e.Message);
            }
        }


        /// <summary>
        /// Шифрование данных с сохранение их в файл
        /// </summary>
        /// <param name="data">Данные для шифрования</param>
        /// <param name="fileName">Имя файла для шифрования</param>
        public static void EncryptTextToFile(string data, string fileName)
        {
            try
            {
                // Create the file.
                FileStream fsWrite = File.Open(fileName, FileMode.Create);

                // Create the crypto stream.
                CryptoStream cs = new CryptoStream(fsWrite, new DESCryptoServiceProvider().CreateEncryptor(Key, IV), CryptoStreamMode.Write);

                // Write the encrypted text to
                // a file using a StreamWriter.
                StreamWriter encryptWriter = new StreamWriter(cs);

                // WriteLine adds a line break, and the reader uses ReadLine, which returns only
                // the first line. Data must therefore not contain line breaks.
                encryptWriter.WriteLine(data);

                // Close the file.
                encryptWriter.Close();

                // Close the crypto stream (flushes the buffer).
                cs.Close();

                // Close the file stream.
                fsWrite.Close();

            }
            catch (CryptographicException e)
            {
                // Only cryptographic and access errors are caught. Other IO errors, such as a
                // missing directory, reach the caller.
                Logger.ERROR(string.Format("A Cryptographic error occurred: {0}", e.Message));
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.ERROR(string.Format("A file error occurred: {0}", e.Message));
            }
        }

        /// <summary>
        /// Чтение данных из файла с расшифровкой
        /// </summary>
        /// <param name="fileName">Файл для расшифровки</param>
        /// <returns></returns>
        public static string DecryptTextFromFile(string fileName)
        {
            // FileMode.OpenOrCreate creates an empty file when none exists, so a missing list does
            // not raise FileNotFoundException.
            try
            {
                // Open the file.
                FileStream fsRead = File.Open(fileName, FileMode.OpenOrCreate);

                // Create the crypto stream.
                CryptoStream cs = new CryptoStream(fsRead, new DESCryptoServiceProvider().CreateDecryptor(Key, IV), CryptoStreamMode.Read);

                // Read the contents of the file into a
                // StreamReader.
                StreamReader decryptReader = new StreamReader(cs);

                // Read the decrypted text from a file
                // using a StreamReader.
                string data = decryptReader.ReadLine();

                // Close the file.
                decryptReader.Close();

                // Close the crypto stream (flushes the buffer).
                cs.Close();

                // Close the file stream.
                fsRead.Close();

                // Return the decrypted text.
                return data;

            }
            catch (CryptographicException e)
            {
                // A null result makes GetConnectionsList fail on its header check.
                Logger.ERROR(string.Format("A Cryptographic error occurred: {0}", e.Message));
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.ERROR(string.Format("A file error occurred: {0}", e.Message));
                return null;
            }
        }

        /// <summary>
        /// Шифрование строки
        /// </summary>
        /// <param name="originalString">Исходная строка</param>
        /// <returns>Шифрованная строка</returns>
        public static string Encrypt(string originalString)
        {
            // Empty input is rejected as well as null.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException
                       ("The string which needs to be encrypted can not be null.");
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();

            MemoryStream memoryStream = new MemoryStream();

            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                cryptoProvider.CreateEncryptor(Key, IV), CryptoStreamMode.Write);

            StreamWriter writer = new StreamWriter(cryptoStream);

            writer.Write(originalString);
            writer.Flush();
            // FlushFinalBlock writes the last padded DES block. Without it the output would lack
            // its final block and could not be decrypted.
            cryptoStream.FlushFinalBlock();
            writer.Flush();

            // GetBuffer returns the whole internal buffer, so only Length bytes are encoded.
            // Example: "abc" is 3 UTF-8 bytes, padded to one 8-byte block, giving 12 Base64
            // characters.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }

        /// <summary>
        /// Расшифровка строки
        /// </summary>
        /// <param name="cryptedString">Строка криптования</param>
        /// <returns>Строка дешифрования</returns>
        public static string Decrypt(string cryptedString)
        {
            // Invalid Base64 throws FormatException here. Wrong key or padding throws
            // CryptographicException while reading.
            if (String.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException
                   ("The string which needs to be decrypted can not be null.");
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream
                    (Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                cryptoProvider.CreateDecryptor(Key, IV), CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cryptoStream);

            return reader.ReadToEnd();
        }

        #region Types
        /// <summary>
        /// Error means the list could not be read or failed its header check.
        /// </summary>
        public enum UserState
        {
            Online,
            Offline,
            /// <summary>
            /// Returned only from GetUserState's catch block.
            /// </summary>
            Error
        }
        #endregion
        #region Nested type: Errors

        /// <summary>
        /// Коды ошибок функций
        /// </summary>
        private struct Errors
        {
            /// <summary>
            /// OK
            /// </summary>
            public const string ERROR_OK = "OK";

            /// <summary>
            /// Ошибка создания списка подключений
            /// </summary>
            public const string ERROR_CONNLIST_CREATION = "ERR";

            /// <summary>
            /// Ошибка добавления пользователя в список подключений
            /// </summary>
            public const string ERROR_CONNLIST_ADD = "ERR";

            /// <summary>
            /// Ошибка удаления пользователя из списка подключений
            /// </summary>
            public const string ERROR_CONNLIST_REMOVE = "ERR";
        } 
        #endregion
    }
}
