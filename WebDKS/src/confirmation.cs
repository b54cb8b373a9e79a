using System;
using System.Xml.Serialization;

namespace WebDKS
{
    /// <summary>
    /// Ответ сайта приема отчетов (DownloadDocs): &lt;confirmation&gt;&lt;body&gt;&lt;result/&gt;&lt;violation&gt;...
    /// </summary>
    [Serializable]
    [XmlRoot("confirmation")]
    public class confirmation
    {
        /// <summary>
        /// Element names follow the field names: &lt;body&gt;, then &lt;result&gt; inside it.
        /// </summary>
        public confirmationBody body;
    }

    [Serializable]
    public class confirmationBody
    {
        public string result;

        /// <summary>
        /// Each repeated &lt;violation&gt; child of &lt;body&gt; becomes one array entry, with no
        /// wrapping element.
        /// </summary>
        [XmlElement("violation")]
        public confirmationViolation[] violation;
    }

    [Serializable]
    public class confirmationViolation
    {
        public string name;
        public string description;
    }
}
