using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.WebDataInput
{
    /// <summary>
    /// Кнопка: рисунок (RoundedCorners.ImageUrl) и текст; нажатие отправляет форму и вызывает Click на сервере.
    /// </summary>
    [ToolboxData("<{0}:WebImageButton runat=server></{0}:WebImageButton>"), DefaultEvent("Click"), DefaultProperty("Text")]
    public class WebImageButton : WebControl, IPostBackEventHandler
    {
        private ButtonRoundedCorners roundedCorners;

        /// <summary>
        /// Renders as a &lt;button&gt; element.
        /// </summary>
        public WebImageButton() : base(HtmlTextWriterTag.Button)
        {
        }

        public event EventHandler<ButtonEventArgs> Click;

        [DefaultValue("")]
        public string Text
        {
            get { return ViewState["Text"] as string ?? ""; }
            set { ViewState["Text"] = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty), NotifyParentProperty(true)]
        public ButtonRoundedCorners RoundedCorners
        {
            // Created on first access, bound to this button.
            get { return roundedCorners ?? (roundedCorners = new ButtonRoundedCorners(this)); }
        }

        internal StateBag GetBag()
        {
            return ViewState;
        }

        internal void UpdateDesigner(string propName)
        {
            Infragistics.WebUI.Shared.Style.UpdateDesigner(this, propName);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Posting under UniqueID lets the page find this control and call RaisePostBackEvent.
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "submit");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text);
            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The disabled image is used only while disabled and only when it is set; otherwise
            // the normal image is shown.
            string image = IsEnabled || RoundedCorners.DisabledImageUrl.Length == 0 ? RoundedCorners.ImageUrl : RoundedCorners.DisabledImageUrl;
            if (image.Length > 0)
                writer.Write("<img src=\"" + HttpUtility.HtmlAttributeEncode(ResolveClientUrl(image)) + "\" alt=\"\" />");
            writer.Write(HttpUtility.HtmlEncode(Text));
        }

        // Отправка формы этой кнопкой (или __doPostBack с её UniqueID)
        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            // A posted click is ignored while the control is disabled.
            if (IsEnabled)
                OnClick(new ButtonEventArgs());
        }

        protected virtual void OnClick(ButtonEventArgs e)
        {
            if (Click != null)
                Click(this, e);
        }
    }
}
