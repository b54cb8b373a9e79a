// Stand-in for Infragistics NetAdvantage ASP.NET Infragistics.WebUI.Shared helpers used by the WebDataInput
// controls: renderer base, global CSS block, client script registration, the AppStyling agent and the
// interfaces the editors implement. Written from the callers in this repository.
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Configuration;
using System.Web.UI;
using Infragistics.WebUI.Shared.Util;

namespace Infragistics.WebUI.Shared
{
    public enum DefaultableBoolean
    {
        Default,
        False
    }

    public class ParsedStyleCollection
    {
    }

    public interface IProvidesEmbeddableEditor
    {
        string EditorID { get; }
        string EditorClientID { get; }
    }

    public interface IProvideAppStyling
    {
        string StyleSheetFileName { get; set; }
        ParsedStyleCollection ParsedStyles { get; set; }
        string StylePrefix { get; set; }
        string StyleSetPathResolved { get; }
        void DesignRefresh(bool enableAppStyling, string styleSetName, string styleSetPath);
        string ResolveImageUrl(string url);
        void InitializeStyles();
    }

    public interface IGlobalCssRegistration
    {
        void GlobalCssAppend(StringBuilder cssItems);
    }

    // Вывод HTML элемента: Render вызывает VisitObjects, который пишет через w/wl/iw
    public abstract class RendererBase
    {
        private HtmlTextWriter output;

        public void Render(HtmlTextWriter o)
        {
            output = o;
            try
            {
                VisitObjects(o);
            }
            finally
            {
                output = null;
            }
        }

        public abstract void VisitObjects(HtmlTextWriter o);

        protected void w(string s)
        {
            output.Write(s);
        }

        protected void wl(string s)
        {
            output.WriteLine(s);
        }

        protected void wl()
        {
            output.WriteLine();
        }

        // с отступом на уровень глубже
        protected void iw(string s)
        {
            output.Indent++;
            output.Write(s);
            output.Indent--;
        }
    }

    // Общий блок <style> страницы: CSS всех зарегистрированных элементов выводится один раз, при выводе первого из них
    public static class GlobalCssHelper
    {
        private const string ControlsKey = "Infragistics.GlobalCss", RenderedKey = "Infragistics.GlobalCss.Rendered";

        // true, если блок страницы уже выведен
        public static bool OnInit(Control control, Page page)
        {
            Register(control, page);
            return page != null && page.Items[RenderedKey] != null;
        }

        public static void OnPreRender(Control control, Page page)
        {
            Register(control, page ?? control.Page);
        }

        public static void OnRender(HtmlTextWriter writer, Control control, Page page)
        {
            page = page ?? control.Page;
            List<Control> controls = page == null ? null : page.Items[ControlsKey] as List<Control>;
            if (controls == null)
                controls = new List<Control> { control };
            else if (page.Items[RenderedKey] != null)
                return;
            else
                page.Items[RenderedKey] = true;
            StringBuilder css = new StringBuilder();
            foreach (Control c in controls)
                ((IGlobalCssRegistration)c).GlobalCssAppend(css);
            if (css.Length > 0)
                writer.Write("<style type=\"text/css\">" + css + "</style>");
        }

        private static void Register(Control control, Page page)
        {
            if (page == null || !(control is IGlobalCssRegistration))
                return;
            List<Control> controls = page.Items[ControlsKey] as List<Control>;
            if (controls == null)
                page.Items[ControlsKey] = controls = new List<Control>();
            if (!controls.Contains(control))
                controls.Add(control);
        }
    }
}

namespace Infragistics.WebUI.Shared.Util
{
    public static class ClientScript
    {
        public static bool IsNullRendering(Control control, HtmlTextWriter writer)
        {
            return writer == null;
        }

        public static string ResolveUrl(string url, Control control)
        {
            return control == null ? url : control.ResolveUrl(url);
        }

        public static string GetWebResourceUrl(Page page, Type type, string resourceName)
        {
            return page.ClientScript.GetWebResourceUrl(type, resourceName);
        }

        // Каталог изображений из web.config (appSettings "Infragistics.ImageDirectory"), "" если не задан
        public static string GetImageDirectoryFromWebConfig(Control control)
        {
            return WebConfigurationManager.AppSettings["Infragistics.ImageDirectory"] ?? "";
        }

        public static string ResolveImageDirectory(string directory, Control control)
        {
            string configured = GetImageDirectoryFromWebConfig(control);
            return configured.Length > 0 ? configured : directory;
        }

        // Общий скрипт (файл jsCommon), если задан
        public static void RegisterCommonScriptResource(Control control, Page page, string jsCommon)
        {
            if (jsCommon.Length > 0)
                page.ClientScript.RegisterClientScriptInclude(typeof(ClientScript), "ig_shared", ResolveUrl(jsCommon, control));
        }

        // Скрипт элемента: ресурс сборки type, если js - имя ресурса, иначе файл js (без пути - в каталоге scriptDirectory)
        public static void ResolveAndRegisterClientScriptInclude(string scriptDirectory, string resourceName, string js, string defaultFile, Control control, string key, Type type)
        {
            if (js.Length == 0)
                js = defaultFile;
            string url = js == resourceName ? control.Page.ClientScript.GetWebResourceUrl(type, resourceName)
                : ResolveUrl(js.IndexOfAny(new[] { '/', '~', ':' }) < 0 ? scriptDirectory + js : js, control);
            control.Page.ClientScript.RegisterClientScriptInclude(type, key, url);
        }
    }
}

namespace Infragistics.WebUI.Shared.AppStyling
{
    public static class StyleInfoNames
    {
        public const string ClassNameEditors = "igte";
    }

    // Агент оформления наборами стилей (AppStyling). Наборы стилей не поставляются, поэтому оформление ими
    // выключено (EnableAppStylingResolved = false) и элемент оформляется своими стилями; ловушки этапов пусты.
    public class WebAgent
    {
        private readonly Control owner;
        private readonly string className;

        public WebAgent(Control owner, string className)
        {
            this.owner = owner;
            this.className = className;
        }

        public bool EnableAppStylingResolved
        {
            get { return false; }
        }

        public string StyleSetPathResolved
        {
            get { return ""; }
        }

        public string ResolveImageUrl(string url)
        {
            return ClientScript.ResolveUrl(url, owner);
        }

        public string GetStyleClassString(Style style)
        {
            return style == null || style.CssClass.Length == 0 ? className : className + " " + style.CssClass;
        }

        public void InitializeStyleRole(Style style, int role)
        {
        }

        public void HandleDesignRefresh(bool enableAppStyling, string styleSetName, string styleSetPath)
        {
        }

        public void HandleAppStylingInitializeStyles()
        {
        }

        public void HandleAppStylingOnInit(Control control)
        {
        }

        public HtmlTextWriter HandleInitRender(HtmlTextWriter writer)
        {
            return writer;
        }

        public void HandleAppStylingRender(HtmlTextWriter writer)
        {
        }

        public void HandlePostRender()
        {
        }

        public void HandleAppStylingPreRender()
        {
        }
    }
}

namespace Infragistics.WebUI.Shared.PersistenceMode2010
{
    // WebTextEdit.cs импортирует это пространство имён, ничего из него не используя
    internal static class NamespaceMarker
    {
    }
}
