// Stand-in for the AjaxPro (Ajax.NET Professional) request handler, written from the project's
// callers only. Registered in web.config for ajaxpro/*.ashx: the file name names the type
// (<Type.FullName>,<AssemblyName>), the X-AjaxPro-Method header the [AjaxMethod] method, the
// JSON body its arguments by parameter name. The method runs static or on a new instance of
// the type; the answer is {"value":...,"error":null} or {"value":null,"error":{"Message","Type"}}.
// Session state as the method's attribute asks (ReadWrite, Read, None).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AjaxPro
{
    public class AjaxHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            AjaxHandler handler;
            try
            {
                // Имя файла: "WebDKS.LogIn,WebDKS.ashx" -> тип "WebDKS.LogIn" из сборки "WebDKS"
                Type type = Type.GetType(Path.GetFileNameWithoutExtension(context.Request.FilePath), true);
                string name = context.Request.Headers["X-AjaxPro-Method"];
                MethodInfo method = Utility.AjaxMethods(type).FirstOrDefault(m => m.Name == name);
                if (method == null)
                    throw new MissingMethodException(type.FullName, name);
                HttpSessionStateRequirement state = method.GetCustomAttributes(typeof(AjaxMethodAttribute), true)
                    .Cast<AjaxMethodAttribute>().First().RequireSessionState;
                handler = state == HttpSessionStateRequirement.ReadWrite ? new AjaxSessionHandler()
                    : state == HttpSessionStateRequirement.Read ? new AjaxReadOnlySessionHandler() : new AjaxHandler();
                handler.Type = type;
                handler.Method = method;
            }
            catch (Exception ex)
            {
                handler = new AjaxHandler { Error = ex };
            }
            return handler;
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }

    public class AjaxHandler : IHttpHandler
    {
        internal Type Type;
        internal MethodInfo Method;
        internal Exception Error;

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            object value = null;
            Exception error = Error;
            if (error == null)
            {
                try
                {
                    string body;
                    using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = sr.ReadToEnd();
                    JObject args = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                    object[] values = Method.GetParameters().Select(p =>
                    {
                        JToken t = args[p.Name];
                        if (t == null || t.Type == JTokenType.Null)
                            return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                        return t.ToObject(p.ParameterType);
                    }).ToArray();
                    value = Method.Invoke(Method.IsStatic ? null : Activator.CreateInstance(Type), values);
                }
                catch (TargetInvocationException ex)
                {
                    error = ex.InnerException;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Write(JsonConvert.SerializeObject(new
            {
                value,
                error = error == null ? null : new { error.Message, Type = error.GetType().FullName }
            }));
        }
    }

    public class AjaxSessionHandler : AjaxHandler, IRequiresSessionState
    {
    }

    public class AjaxReadOnlySessionHandler : AjaxHandler, IReadOnlySessionState
    {
    }
}
