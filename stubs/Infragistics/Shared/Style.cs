// Stand-in for Infragistics NetAdvantage ASP.NET Infragistics.WebUI.Shared.Style, BorderDetails, Padding:
// a WebControls.Style with per-side border details, padding, alignment, wrapping, background image and
// free CSS rules, all rendered as inline CSS and kept in view state. Written from the callers in this repository.
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.Shared
{
    public class Style : System.Web.UI.WebControls.Style, IStateManager
    {
        private static readonly string[] OwnKeys = { "Wrap", "HorizontalAlign", "CustomRules", "BackgroundImage" };
        private BorderDetails borderDetails;
        private Padding padding;
        private Control designerOwner;
        private string designerProperty;

        public Style() : this(false)
        {
        }

        public Style(bool trackViewState)
        {
            if (trackViewState)
                ((IStateManager)this).TrackViewState();
        }

        public BorderDetails BorderDetails
        {
            get
            {
                if (borderDetails == null)
                {
                    borderDetails = new BorderDetails();
                    if (IsTrackingViewState)
                        ((IStateManager)borderDetails).TrackViewState();
                }
                return borderDetails;
            }
        }

        public Padding Padding
        {
            get
            {
                if (padding == null)
                {
                    padding = new Padding();
                    if (IsTrackingViewState)
                        ((IStateManager)padding).TrackViewState();
                }
                return padding;
            }
        }

        public bool Wrap
        {
            get { object o = ViewState["Wrap"]; return o == null || (bool)o; }
            set { ViewState["Wrap"] = value; }
        }

        public HorizontalAlign HorizontalAlign
        {
            get { object o = ViewState["HorizontalAlign"]; return o == null ? HorizontalAlign.NotSet : (HorizontalAlign)o; }
            set { ViewState["HorizontalAlign"] = value; }
        }

        // CSS-правила "имя: значение; ..." добавляются к стилю как есть
        public string CustomRules
        {
            get { return (string)ViewState["CustomRules"] ?? ""; }
            set { ViewState["CustomRules"] = value; }
        }

        public string BackgroundImage
        {
            get { return (string)ViewState["BackgroundImage"] ?? ""; }
            set { ViewState["BackgroundImage"] = value; }
        }

        public override bool IsEmpty
        {
            get
            {
                foreach (string key in OwnKeys)
                    if (ViewState[key] != null)
                        return false;
                return base.IsEmpty;
            }
        }

        public static bool HasData(Style style)
        {
            return style != null && !style.IsEmpty;
        }

        // withDetails: учитывать и BorderDetails/Padding
        public static bool HasData(Style style, bool withDetails)
        {
            return HasData(style) || (withDetails && style != null
                && ((style.borderDetails != null && !style.borderDetails.IsEmpty()) || (style.padding != null && !style.padding.IsEmpty())));
        }

        public override void Reset()
        {
            base.Reset();
            foreach (string key in OwnKeys)
                ViewState.Remove(key);
            if (borderDetails != null)
                borderDetails.Reset();
            if (padding != null)
                padding.Reset();
        }

        public void Reset(bool updateDesigner)
        {
            Reset();
            if (updateDesigner)
                UpdateDesigner(designerOwner, designerProperty);
        }

        public override void CopyFrom(System.Web.UI.WebControls.Style s)
        {
            base.CopyFrom(s);
            Style src = s as Style;
            if (src == null || src == this)
                return;
            foreach (string key in OwnKeys)
                if (src.ViewState[key] != null)
                    ViewState[key] = src.ViewState[key];
            if (src.borderDetails != null)
                BorderDetails.CopyFrom(src.borderDetails);
            if (src.padding != null)
                Padding.Copy(src.padding);
        }

        public void SetDesignerOwner(Control owner, string propertyName)
        {
            designerOwner = owner;
            designerProperty = propertyName;
        }

        // В дизайнере сообщает об изменении свойства propertyName владельца; во время выполнения ничего не делает
        public static void UpdateDesigner(Control owner, string propertyName)
        {
            if (owner == null || propertyName == null || owner.Site == null || !owner.Site.DesignMode)
                return;
            IComponentChangeService changes = owner.Site.GetService(typeof(IComponentChangeService)) as IComponentChangeService;
            PropertyDescriptor pd = TypeDescriptor.GetProperties(owner)[propertyName];
            if (changes != null && pd != null)
                changes.OnComponentChanged(owner, pd, null, null);
        }

        protected override void FillStyleAttributes(CssStyleCollection attributes, IUrlResolutionService urlResolver)
        {
            base.FillStyleAttributes(attributes, urlResolver);
            if (HorizontalAlign != HorizontalAlign.NotSet)
                attributes.Add("text-align", HorizontalAlign.ToString().ToLowerInvariant());
            if (!Wrap)
                attributes.Add("white-space", "nowrap");
            if (BackgroundImage.Length > 0)
                attributes.Add(HtmlTextWriterStyle.BackgroundImage, urlResolver == null ? BackgroundImage : urlResolver.ResolveClientUrl(BackgroundImage));
            if (borderDetails != null)
                borderDetails.Fill(attributes, "border-");
            if (padding != null)
                padding.Fill(attributes, "padding-");
            foreach (string rule in CustomRules.Split(';'))
            {
                int colon = rule.IndexOf(':');
                if (colon > 0)
                    attributes.Add(rule.Substring(0, colon).Trim(), rule.Substring(colon + 1).Trim());
            }
        }

        // Mono's Style.LoadViewState is not virtual: the state of the details is kept through IStateManager
        bool IStateManager.IsTrackingViewState
        {
            get { return IsTrackingViewState; }
        }

        void IStateManager.TrackViewState()
        {
            TrackViewState();
            if (borderDetails != null)
                ((IStateManager)borderDetails).TrackViewState();
            if (padding != null)
                ((IStateManager)padding).TrackViewState();
        }

        object IStateManager.SaveViewState()
        {
            object s = SaveViewState();
            object b = borderDetails == null ? null : ((IStateManager)borderDetails).SaveViewState();
            object p = padding == null ? null : ((IStateManager)padding).SaveViewState();
            return s == null && b == null && p == null ? null : new Triplet(s, b, p);
        }

        void IStateManager.LoadViewState(object state)
        {
            Triplet t = state as Triplet;
            if (t == null)
                return;
            LoadViewState(t.First);
            if (t.Second != null)
                ((IStateManager)BorderDetails).LoadViewState(t.Second);
            if (t.Third != null)
                ((IStateManager)Padding).LoadViewState(t.Third);
        }
    }

    // Значения по сторонам элемента (ключ "ВидСторона", напр. "WidthTop"), выводимые как CSS "<префикс><сторона>[-<вид>]"
    public abstract class SideValues : IStateManager
    {
        private readonly StateBag bag = new StateBag();

        protected T Get<T>(string key)
        {
            object o = bag[key];
            return o == null ? default(T) : (T)o;
        }

        protected void Set(string key, object value)
        {
            bag[key] = value;
        }

        public bool IsEmpty()
        {
            return bag.Count == 0;
        }

        public void Reset()
        {
            bag.Clear();
        }

        protected void CopyValues(SideValues source)
        {
            if (source != null && source != this)
                foreach (string key in source.bag.Keys)
                    bag[key] = source.bag[key];
        }

        internal void Fill(CssStyleCollection attributes, string prefix)
        {
            foreach (string key in bag.Keys)
            {
                object v = bag[key];
                string kind = "", side = key;
                foreach (string k in new[] { "Color", "Width", "Style" })
                    if (key.StartsWith(k))
                    {
                        kind = "-" + k.ToLowerInvariant();
                        side = key.Substring(k.Length);
                    }
                string text = v is Color ? ColorTranslator.ToHtml((Color)v) : v is BorderStyle ? ((BorderStyle)v == BorderStyle.NotSet ? "" : v.ToString().ToLowerInvariant()) : v.ToString();
                if (text.Length > 0)
                    attributes.Add(prefix + side.ToLowerInvariant() + kind, text);
            }
        }

        bool IStateManager.IsTrackingViewState
        {
            get { return ((IStateManager)bag).IsTrackingViewState; }
        }

        void IStateManager.TrackViewState()
        {
            ((IStateManager)bag).TrackViewState();
        }

        object IStateManager.SaveViewState()
        {
            return ((IStateManager)bag).SaveViewState();
        }

        void IStateManager.LoadViewState(object state)
        {
            ((IStateManager)bag).LoadViewState(state);
        }
    }

    public class BorderDetails : SideValues
    {
        public Color ColorTop { get { return Get<Color>("ColorTop"); } set { Set("ColorTop", value); } }
        public Color ColorLeft { get { return Get<Color>("ColorLeft"); } set { Set("ColorLeft", value); } }
        public Color ColorRight { get { return Get<Color>("ColorRight"); } set { Set("ColorRight", value); } }
        public Unit WidthTop { get { return Get<Unit>("WidthTop"); } set { Set("WidthTop", value); } }
        public Unit WidthLeft { get { return Get<Unit>("WidthLeft"); } set { Set("WidthLeft", value); } }
        public Unit WidthRight { get { return Get<Unit>("WidthRight"); } set { Set("WidthRight", value); } }
        public BorderStyle StyleTop { get { return Get<BorderStyle>("StyleTop"); } set { Set("StyleTop", value); } }

        public void CopyFrom(BorderDetails source)
        {
            CopyValues(source);
        }
    }

    public class Padding : SideValues
    {
        public Unit Left { get { return Get<Unit>("Left"); } set { Set("Left", value); } }

        public void Copy(Padding source)
        {
            CopyValues(source);
        }
    }
}
