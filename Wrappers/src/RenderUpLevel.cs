using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Infragistics.WebUI.Shared;
using Style = Infragistics.WebUI.Shared.Style;

namespace Infragistics.WebUI.WebDataInput
{
    // Вывод для браузеров с DOM: таблица из поля ввода (его имя - htmlPostID, значение - текст для сервера),
    // кнопки по ButtonsAppearance и кнопки прокрутки по SpinButtons; клиентские события - обработчиками элементов
    internal class RenderUpLevel : RendererBase
    {
        /// <summary>
        /// The control this renderer writes markup for; its settings are read at each render.
        /// </summary>
        private readonly WebTextEdit owner;
        /// <summary>
        /// The three entries must stay in this order, because StyleAttr and Button select them by
        /// index: 0 is the field, 1 is an enabled button, 2 is a disabled button.
        /// </summary>
        private string[] css;      // поле, кнопка, недоступная кнопка
        /// <summary>
        /// When true, StyleAttr writes class names that refer to the block from AppendStyles
        /// instead of inline style attributes.
        /// </summary>
        private bool classes;      // стили выведены общим блоком как классы

        internal RenderUpLevel(WebTextEdit owner)
        {
            this.owner = owner;
        }

        internal void InitStyles()
        {
            Style edit = new Style(false);
            owner.CopyToStyle(edit);
            if (owner.HorizontalAlign != HorizontalAlign.NotSet)
                edit.HorizontalAlign = owner.HorizontalAlign;
            // Indexes 0, 1 and 2 here are the same numbers that StyleAttr receives, and the same
            // suffixes AppendStyles puts in the class names.
            css = new[] { Css(edit), Css(owner.ButtonsAppearance.ButtonStyle), Css(owner.ButtonsAppearance.ButtonDisabledStyle) };
        }

        private string Css(Style s)
        {
            // A null attribute value becomes an empty string, so callers can test Length without a
            // null check.
            return s.GetStyleAttributes(owner).Value ?? "";
        }

        /// <summary>
        /// Requires css to be set first, so InitStyles must run before this. Otherwise css is null
        /// and the loop throws.
        /// </summary>
        internal void AppendStyles(StringBuilder items)
        {
            for (int i = 0; i < css.Length; i++)
                items.Append('.').Append(owner.editorID).Append('_').Append(i).Append('{').Append(css[i]).Append('}');
            classes = true;
        }

        private void StyleAttr(int i, string cssClass)
        {
            if (classes)
                cssClass = (owner.editorID + "_" + i + " " + cssClass).Trim();
            else if (css[i].Length > 0)
                Attr("style", css[i]);
            if (cssClass.Length > 0)
                Attr("class", cssClass);
        }

        private void Attr(string name, string value)
        {
            // Encoding keeps the quotes inside event scripts and URLs from ending the attribute
            // early.
            w(" " + name + "=\"" + HttpUtility.HtmlAttributeEncode(value) + "\"");
        }

        // вызов клиентской функции события: (поле, его значение, событие)
        private static string Call(string function, string edit)
        {
            // With no client function name this returns an empty string, so Event leaves the
            // attribute out entirely.
            return function.Length == 0 ? "" : function + "(" + edit + "," + edit + ".value,event);";
        }

        private string PostBack(string argument)
        {
            // Without a Page there is no postback reference, so the script gets no postback call.
            return owner.Page == null ? "" : owner.Page.ClientScript.GetPostBackEventReference(owner, argument) + ";";
        }

        public override void VisitObjects(HtmlTextWriter o)
        {
            // InitStyles runs here only when AppendStyles was not used first. In that case classes
            // stays false and styles go inline.
            if (css == null)
                InitStyles();
            bool enabled = owner.Enabled0;
            string edit = "document.getElementById('" + owner.htmlID + "')";
            ButtonsAppearance buttons = owner.ButtonsAppearance;
            SpinButtons spin = owner.SpinButtons;
            ClientSideEvents events = owner.ClientSideEvents;

            wl();
            iw("<table id=\"" + owner.editorID + "\" cellpadding=\"0\" cellspacing=\"" + owner.CellSpacing + "\"><tr>");
            if (buttons.CustomButtonDisplay == ButtonDisplay.OnLeft)
                CustomButton(buttons, events, edit, enabled);
            if (spin.Display == ButtonDisplay.OnLeft)
                SpinButtons(spin, events, edit, enabled);

            w("<td>");
            w(owner.PasswordMode ? "<input type=\"password\"" : "<input type=\"text\"");
            Attr("id", owner.htmlID);
            Attr("name", owner.htmlPostID);
            Attr("value", owner.GetValidatorValue());
            if (owner.ToolTip.Length > 0)
                Attr("title", owner.ToolTip);
            if (owner.MaxLength > 0)
                Attr("maxlength", owner.MaxLength.ToString(CultureInfo.InvariantCulture));
            if (owner.TabIndex != 0)
                Attr("tabindex", owner.TabIndex.ToString(CultureInfo.InvariantCulture));
            if (owner.ReadOnly)
                w(" readonly");
            if (!enabled)
                w(" disabled");
            StyleAttr(0, owner.CssClass);
            // Every handler receives "this", so the client function gets the input element, its
            // value and the DOM event.
            Event("onfocus", Call(events.Focus, "this"));
            Event("onblur", Call(events.Blur, "this"));
            // The user's KeyDown handler runs first. On Enter (key code 13) the page posts back
            // with argument "2", and "return false" stops the browser's own form submit.
            Event("onkeydown", Call(events.KeyDown, "this") + (owner.IsAutoPostEnterKey() ? "if(event.keyCode==13){" + PostBack("2") + "return false;}" : ""));
            Event("onkeypress", Call(events.KeyPress, "this"));
            Event("onmousedown", Call(events.MouseDown, "this"));
            Event("onmouseup", Call(events.MouseUp, "this"));
            Event("onmousemove", Call(events.MouseMove, "this"));
            Event("onmouseout", Call(events.MouseOut, "this"));
            // Handlers run in this order: TextChanged, then ValueChange, then the autopostback
            // with argument "3".
            Event("onchange", Call(events.TextChanged, "this") + Call(events.ValueChange, "this") + (owner.AutoPostBack ? PostBack("3") : ""));
            w(" /></td>");

            if (spin.Display == ButtonDisplay.OnRight)
                SpinButtons(spin, events, edit, enabled);
            if (buttons.CustomButtonDisplay == ButtonDisplay.OnRight)
                CustomButton(buttons, events, edit, enabled);
            wl("</tr></table>");

            // The script is written after the table so that getElementById can find the input
            // element already in the page.
            string script = Call(events.Initialize, edit) + (owner.setFocus || owner.FocusOnInitialization ? edit + ".focus();" : "");
            if (script.Length > 0)
                wl("<script type=\"text/javascript\">" + script + "</script>");
        }

        private void Event(string name, string script)
        {
            if (script.Length > 0)
                Attr(name, script);
        }

        private void CustomButton(ButtonsAppearance buttons, ClientSideEvents events, string edit, bool enabled)
        {
            // A disabled button falls back to the normal image when no disabled image URL is set.
            string url = enabled || buttons.CustomButtonDisabledImageUrl.Length == 0 ? buttons.CustomButtonImageUrl : buttons.CustomButtonDisabledImageUrl;
            // The value 2 passed here is the custom button's image slot; the spin buttons use 3
            // and 4.
            Button(owner.ImagePath(url, (int)buttons.CustomButtonDefaultTriangleImages, 2, enabled), buttons.CustomButtonTooltip,
                Call(events.CustomButtonPress, edit) + (owner.IsAutoPostCustomButton() ? PostBack("1") : ""), enabled, buttons.StretchedImages);
        }

        // Кнопки прокрутки меняют число в поле на Delta
        private void SpinButtons(SpinButtons spin, ClientSideEvents events, string edit, bool enabled)
        {
            // The spin buttons are also disabled on a read-only field, unless SpinOnReadOnly is
            // set.
            enabled = enabled && (!owner.ReadOnly || spin.SpinOnReadOnly);
            for (int i = 0; i < 2; i++)
            {
                // Pass 0 is the upper button and adds Delta. Pass 1 is the lower button and
                // subtracts it.
                double delta = i == 0 ? spin.Delta : -spin.Delta;
                string url = i == 0 ? (enabled ? spin.UpperButtonImageUrl : spin.UpperButtonDisabledImageUrl) : (enabled ? spin.LowerButtonImageUrl : spin.LowerButtonDisabledImageUrl);
                // Text that is not a number counts as 0, so "abc" with Delta 1 becomes 1.
                // Invariant formatting keeps a "." in the script, so 0.5 is never written as
                // "0,5".
                string step = "var e=" + edit + ";e.value=(parseFloat(e.value)||0)+(" + delta.ToString(CultureInfo.InvariantCulture) + ");"
                    + (events.Spin.Length > 0 ? events.Spin + "(e," + delta.ToString(CultureInfo.InvariantCulture) + ",event);" : "");
                Button(owner.ImagePath(url, (int)spin.DefaultTriangleImages, 3 + i, enabled), i == 0 ? spin.UpperButtonTooltip : spin.LowerButtonTooltip, step, enabled, false);
            }
        }

        private void Button(string image, string tooltip, string onclick, bool enabled, bool stretched)
        {
            w("<td");
            // Picks style entry 1 for an enabled button and entry 2 for a disabled one.
            StyleAttr(enabled ? 1 : 2, "");
            w("><img");
            Attr("src", image);
            // alt is always written, even when empty. title is added only for a non-empty tooltip.
            Attr("alt", tooltip);
            if (tooltip.Length > 0)
                Attr("title", tooltip);
            if (stretched)
                w(" width=\"100%\" height=\"100%\"");
            // Disabled buttons get no onclick, so clicking them does nothing.
            if (enabled && onclick.Length > 0)
                Attr("onclick", onclick);
            w(" /></td>");
        }
    }
}
