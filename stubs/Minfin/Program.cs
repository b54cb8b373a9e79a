// Stand-in for the ministry's report reception site (the `minfinHost` setting of DownloadDocs): takes the multipart
// POST (login, password, document), checks the login against the accounts it was started with and the document
// (an XML report with <position>, its <document> attachments: name, date, base64 content) and answers the
// <confirmation><body><result/><violation><name/><description/></violation>... that DownloadDocs reads.
// Usage: Minfin <port> <login:password>... ; prints one line per request received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

class Minfin
{
    static void Main(string[] args)
    {
        var accounts = args.Skip(1).Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(a => a[0], a => a[1]);
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        http.Start();
        Console.WriteLine("Minfin: http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            var ctx = http.GetContext();
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var fields = Parts(body, ctx.Request.ContentType ?? "");
            string login = fields.GetValueOrDefault("login", ""), password = fields.GetValueOrDefault("password", "");
            string doc = fields.GetValueOrDefault("document", "");
            var violations = new List<string[]>();
            string p;
            if (!accounts.TryGetValue(login, out p) || p != password)
                violations.Add(new[] { "login", "Неверный логин или пароль: " + login });
            int attachments = 0;
            try
            {
                XElement x = XElement.Parse(doc);
                if (x.Element("position") == null)
                    violations.Add(new[] { "position", "Нет раздела position в отчете " + (string)x.Attribute("form") });
                foreach (XElement d in x.Descendants("document"))
                {
                    attachments++;
                    try
                    {
                        Convert.FromBase64String((string)d.Element("content") ?? "");
                    }
                    catch (FormatException)
                    {
                        violations.Add(new[] { (string)d.Element("name"), "Содержимое документа не в base64" });
                    }
                }
            }
            catch (Exception ex)
            {
                violations.Add(new[] { fields.GetValueOrDefault("document.filename", "document"), "Документ не является XML: " + ex.Message });
            }
            Console.WriteLine("{0} {1} {2} документов {3} нарушений {4}", login, fields.GetValueOrDefault("document.filename", ""), doc.Length, attachments, violations.Count);
            var sb = new StringBuilder("<confirmation><body><result>" + (violations.Count == 0 ? "success" : "failure") + "</result>");
            foreach (string[] v in violations)
                sb.AppendFormat("<violation><name>{0}</name><description>{1}</description></violation>", SecurityElement.Escape(v[0]), SecurityElement.Escape(v[1]));
            byte[] answer = Encoding.UTF8.GetBytes(sb.Append("</body></confirmation>").ToString());
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.OutputStream.Write(answer, 0, answer.Length);
            ctx.Response.Close();
        }
    }

    // поля multipart/form-data: имя - значение (у файла ещё имя.filename)
    static Dictionary<string, string> Parts(string body, string contentType)
    {
        var res = new Dictionary<string, string>();
        int b = contentType.IndexOf("boundary=");
        if (b < 0)
            return res;
        foreach (string part in body.Split("--" + contentType.Substring(b + 9)))
        {
            // строки заголовка части - CRLF, а у клиента на Mono - LF (AppendLine)
            Match h = Regex.Match(part, "\r?\n\r?\n");
            if (!h.Success)
                continue;
            string head = part.Substring(0, h.Index), name = Attr(head, "name"), file = Attr(head, "filename");
            if (name == null)
                continue;
            res[name] = part.Substring(h.Index + h.Length).TrimEnd('\r', '\n');
            if (file != null)
                res[name + ".filename"] = file;
        }
        return res;
    }

    static string Attr(string head, string attr)
    {
        int i = head.IndexOf(" " + attr + "=\"");
        return i < 0 ? null : head.Substring(i + attr.Length + 3, head.IndexOf('"', i + attr.Length + 3) - i - attr.Length - 3);
    }
}
