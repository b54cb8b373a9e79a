/*
 * Serializes objects field by field but keeps DataTable and DataSet values out of the stream.
 * GetObjectData hands each such value to SerializerData.SerializeData under a generated key and
 * writes only that key string. SetObjectData reads the key back and restores the value through
 * SerializerData.DeserializeData. Both methods use the member list from
 * FormatterServices.GetSerializableMembers, and values are matched by field name, which is the
 * SerializationInfo key. All other fields pass through as they are.
 */
using System.Data;
using System.Runtime.Serialization;

namespace WebDKS
{
    /// <summary>
    /// Предварительная сериализация
    /// </summary>
    public sealed class SerializationSurrogate : ISerializationSurrogate
    {
        //Метод заполняет объект SerializationInfo значениями, необходимыми методу SetObjectData(), 
        // для полного восстановления состояния определенного объекта
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // mems and objs are parallel arrays: objs[i] holds the current value of field mems[i].
            System.Reflection.MemberInfo[] mems = System.Runtime.Serialization.FormatterServices.GetSerializableMembers(obj.GetType());
            object[] objs = System.Runtime.Serialization.FormatterServices.GetObjectData(obj, mems);
                       
            for (int i = 0; i < mems.Length; i++)
            {
                var fieldName = mems[i].Name;
                if (objs[i] != null)
                {
                    // This is an exact runtime type match, so a subclass of DataTable or DataSet
                    // is written inline like any other value.
                    if (objs[i].GetType() == typeof(DataTable) || objs[i].GetType() == typeof(DataSet))
                    {
                        // The key is the field name plus a 32-hex-digit GUID ("N" format has no
                        // hyphens), for example "orgs_" followed by 32 digits; every call makes a
                        // new key.
                        string addr = string.Format("{0}_{1}", fieldName, System.Guid.NewGuid().ToString("N"));
                        WebDKS.SerializerData.SerializeData(addr, (object)objs[i]);
                        info.AddValue(fieldName, addr);
                        // Skipping the generic AddValue matters because SerializationInfo throws
                        // if the same name is added twice.
                        continue;
                    }
                }
                // Null values and all other types are stored directly under the field name.
                info.AddValue(fieldName, objs[i]);
            }
        }

        // метод вызывается конструктором фрматера для заполнения объекта  данными из потока 
        // SerializationInfo.
        public object SetObjectData(object obj,
        SerializationInfo info, StreamingContext context, System.Runtime.Serialization.ISurrogateSelector selector)
        {
            try
            {
                System.Reflection.MemberInfo[] mems = System.Runtime.Serialization.FormatterServices.GetSerializableMembers(obj.GetType());
                object[] objs = new object[mems.Length];
                for (int i = 0; i < mems.Length; i++)
                {
                    // The cast relies on GetSerializableMembers returning fields.
                    System.Reflection.FieldInfo fi = (System.Reflection.FieldInfo)mems[i];

                    object value = null;
                    // The branch follows the declared field type, while GetObjectData tests the
                    // runtime value; the two agree when the field is declared exactly as DataTable
                    // or DataSet.
                    if (fi.FieldType == typeof(DataTable) || fi.FieldType == typeof(DataSet))
                    {
                        value = info.GetValue(mems[i].Name, typeof(string));
                        // A field that was null when written leaves objs[i] null.
                        if (value != null)
                        {
                            objs[i] = WebDKS.SerializerData.DeserializeData(value.ToString());
                        }
                    }
                    else
                    {
                        value = info.GetValue(mems[i].Name, fi.FieldType);
                        // A value that is not already an instance of the field type, null
                        // included, goes through Convert.ChangeType.
                        objs[i] = fi.FieldType.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, fi.FieldType);
                    }
                }
                // Writes every collected value into obj in one step; the formatter uses the
                // returned object.
                return System.Runtime.Serialization.FormatterServices.PopulateObjectMembers(obj, mems, objs);
            }
            catch (System.Exception ee)
            {
                throw ee;
            }
        }
    }
}
