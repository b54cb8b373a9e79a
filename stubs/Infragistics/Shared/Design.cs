// Stand-in for Infragistics NetAdvantage ASP.NET Infragistics.WebUI.Design attributes, the preset serializer of
// Infragistics.WebUI.Util.Serialization and Infragistics.WebUI.WebControls.ClientMachine (the browser of the
// request). Written from the callers in this repository.
using System;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml;

namespace Infragistics.WebUI.Design
{
    // Аргументы клиентской функции события (для редактора в дизайнере)
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ClientSideEventArgumentsAttribute : Attribute
    {
        public ClientSideEventArgumentsAttribute(string arguments)
        {
            Arguments = arguments;
        }

        public string Arguments { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IntellisenseTargetNamespaceAttribute : Attribute
    {
        public IntellisenseTargetNamespaceAttribute(string targetNamespace)
        {
            TargetNamespace = targetNamespace;
        }

        public string TargetNamespace { get; }
    }

    public interface IGetClientSideEvents
    {
        object GetClientSideEvents();
        string GetClientSideControlName();
    }
}

namespace Infragistics.WebUI.Util.Serialization
{
    public enum PresetType
    {
        All
    }

    public interface ISupportPresetSerialization
    {
        XmlDocument FilterDocument { get; }
    }

    // Пресет: заданные (отличные от умолчаний) видимые свойства объекта и его вложенных объектов в XML
    // <Preset Name Description Type><Свойство>значение</Свойство><Вложенный>...</Вложенный></Preset>
    public static class Serializer
    {
        public static void SavePreset(object target, string filePath, string name, string description, PresetType type)
        {
            using (StreamWriter writer = new StreamWriter(filePath))
                SavePreset(target, writer, name, description, type);
        }

        public static void SavePreset(object target, Stream stream, string name, string description, PresetType type)
        {
            StreamWriter writer = new StreamWriter(stream);
            SavePreset(target, writer, name, description, type);
            writer.Flush();
        }

        public static void SavePreset(object target, TextWriter writer, string name, string description, PresetType type)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Preset");
            root.SetAttribute("Name", name);
            root.SetAttribute("Description", description);
            root.SetAttribute("Type", type.ToString());
            doc.AppendChild(root);
            Save(target, root, 0);
            doc.Save(writer);
        }

        public static void LoadPreset(object target, string filePath, bool reset)
        {
            using (StreamReader reader = new StreamReader(filePath))
                LoadPreset(target, reader, reset);
        }

        public static void LoadPreset(object target, Stream stream, bool reset)
        {
            LoadPreset(target, new StreamReader(stream), reset);
        }

        public static void LoadPreset(object target, TextReader reader, bool reset)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            if (reset)
                foreach (PropertyDescriptor p in Properties(target))
                    if (!p.IsReadOnly && p.CanResetValue(target))
                        p.ResetValue(target);
            Load(target, doc.DocumentElement);
        }

        private static PropertyDescriptorCollection Properties(object o)
        {
            return TypeDescriptor.GetProperties(o, new Attribute[] { BrowsableAttribute.Yes });
        }

        private static bool IsNested(PropertyDescriptor p)
        {
            PersistenceModeAttribute mode = (PersistenceModeAttribute)p.Attributes[typeof(PersistenceModeAttribute)];
            return p.SerializationVisibility == DesignerSerializationVisibility.Content || (mode != null && mode.Mode == PersistenceMode.InnerProperty);
        }

        private static void Save(object o, XmlElement parent, int depth)
        {
            foreach (PropertyDescriptor p in Properties(o))
            {
                if (p.SerializationVisibility == DesignerSerializationVisibility.Hidden)
                    continue;
                object value = p.GetValue(o);
                if (value == null)
                    continue;
                XmlElement e = parent.OwnerDocument.CreateElement(p.Name);
                if (IsNested(p))
                {
                    if (depth < 3)
                        Save(value, e, depth + 1);
                    if (!e.HasChildNodes)
                        continue;
                }
                else if (p.IsReadOnly || !p.ShouldSerializeValue(o) || !p.Converter.CanConvertTo(typeof(string)))
                    continue;
                else
                    e.InnerText = p.Converter.ConvertToInvariantString(value);
                parent.AppendChild(e);
            }
        }

        private static void Load(object o, XmlElement parent)
        {
            PropertyDescriptorCollection properties = Properties(o);
            foreach (XmlNode node in parent.ChildNodes)
            {
                PropertyDescriptor p = node is XmlElement ? properties[node.Name] : null;
                if (p == null)
                    continue;
                if (IsNested(p))
                    Load(p.GetValue(o), (XmlElement)node);
                else if (!p.IsReadOnly)
                    p.SetValue(o, p.Converter.ConvertFromInvariantString(node.InnerText));
            }
        }
    }
}

namespace Infragistics.WebUI.WebControls
{
    // Браузер текущего запроса (по User-Agent): up-level - браузеры с DOM (IE и семейство Mozilla)
    public class ClientMachine
    {
        public bool IsReady { get; private set; }
        public bool IsUpLevel { get; private set; }
        public bool IsIE { get; private set; }
        public bool IsNetscape { get; private set; }
        public bool IsMac { get; private set; }

        public void FillValues(Control control)
        {
            IsReady = true;
            HttpContext context = HttpContext.Current;
            string agent = context == null ? null : context.Request.UserAgent;
            if (string.IsNullOrEmpty(agent))
                return;
            IsIE = agent.Contains("MSIE") || agent.Contains("Trident/");
            IsNetscape = !IsIE && agent.StartsWith("Mozilla/");
            IsMac = agent.Contains("Macintosh") || agent.Contains("Mac OS");
            IsUpLevel = IsIE || IsNetscape;
        }
    }
}
