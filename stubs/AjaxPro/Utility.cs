// Stand-in for AjaxPro.Utility (Ajax.NET Professional), written from the project's callers only:
// RegisterTypeForAjax(Type) adds to the current page a small client core script (once) and a
// proxy object named after the type's full name with one function per public [AjaxMethod]
// method. A call without a callback is synchronous and returns {value, error}; with a function
// as the extra last argument it is asynchronous and the function receives that object.
// Requests go to <app root>/ajaxpro/<Type.FullName>,<AssemblyName>.ashx (AjaxHandlerFactory).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Newtonsoft.Json;

namespace AjaxPro
{
    public static class Utility
    {
        private const string CoreScript = @"var AjaxPro = {
  invoke: function(url, method, names, args) {
    var data = {}, cb = typeof args[names.length] == 'function' ? args[names.length] : null, x = new XMLHttpRequest();
    for (var i = 0; i < names.length; i++) data[names[i]] = args[i] === undefined ? null : args[i];
    var res = function() {
      try { return JSON.parse(x.responseText); }
      catch (e) { return { value: null, error: { Message: x.status + ' ' + x.statusText, Type: 'HttpError' } }; }
    };
    x.open('POST', url, cb != null);
    x.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
    x.setRequestHeader('X-AjaxPro-Method', method);
    if (cb != null) x.onreadystatechange = function() { if (x.readyState == 4) cb(res()); };
    x.send(JSON.stringify(data));
    return cb != null ? null : res();
  },
  register: function(name, url, methods) {
    var o = window, p = name.split('.');
    for (var i = 0; i < p.length; i++) o = o[p[i]] = o[p[i]] || {};
    for (var m in methods) (function(m, names) { o[m] = function() { return AjaxPro.invoke(url, m, names, arguments); }; })(m, methods[m]);
  }
};
";

        internal static IEnumerable<MethodInfo> AjaxMethods(Type type)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.IsDefined(typeof(AjaxMethodAttribute), true));
        }

        public static void RegisterTypeForAjax(Type type)
        {
            Page page = HttpContext.Current.Handler as Page;
            if (page == null)
                return;
            Dictionary<string, string[]> methods = new Dictionary<string, string[]>();
            foreach (MethodInfo m in AjaxMethods(type))
                methods[m.Name] = m.GetParameters().Select(p => p.Name).ToArray();
            string url = string.Format("{0}/ajaxpro/{1},{2}.ashx", HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/'),
                type.FullName, type.Assembly.GetName().Name);
            page.ClientScript.RegisterClientScriptBlock(typeof(Utility), "AjaxPro.core", CoreScript, true);
            page.ClientScript.RegisterClientScriptBlock(typeof(Utility), type.FullName, string.Format("AjaxPro.register({0}, {1}, {2});",
                JsonConvert.SerializeObject(type.FullName), JsonConvert.SerializeObject(url), JsonConvert.SerializeObject(methods)), true);
        }
    }
}
