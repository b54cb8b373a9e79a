// Stand-in for AjaxPro (Ajax.NET Professional, assembly AjaxPro.2), written from the project's
// callers only: [AjaxMethod] / [AjaxMethod(HttpSessionStateRequirement)] marks a method that the
// browser may call through the proxy that Utility.RegisterTypeForAjax adds to the page.
using System;

namespace AjaxPro
{
    public enum HttpSessionStateRequirement
    {
        ReadWrite,
        Read,
        None
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class AjaxMethodAttribute : Attribute
    {
        public HttpSessionStateRequirement RequireSessionState { get; private set; }

        // Без указания требования метод получает сессию для чтения и записи:
        // FormAdminLogin.Authorize сохраняет в ней пользователя
        public AjaxMethodAttribute()
            : this(HttpSessionStateRequirement.ReadWrite)
        {
        }

        public AjaxMethodAttribute(HttpSessionStateRequirement requireSessionState)
        {
            RequireSessionState = requireSessionState;
        }
    }
}
