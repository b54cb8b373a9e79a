using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Web.UI;
using Infragistics.WebUI.WebDataInput;
using Xunit;

// WebDataInput (Wrappers): лицензия и правила, работающие без лицензированного элемента
public class WebDataInputTests
{
    /// <summary>
    /// Copies view state into a fresh object, as across a postback.
    /// </summary>
    private static T RoundTrip<T>(T source, T target) where T : IStateManager
    {
        target.LoadViewState(source.SaveViewState());
        return target;
    }

    [Fact]
    public void EditorsStopAtLicenceCheck()
    {
        // The constructors throw LicenseException, and the message names the editor type.
        Assert.Contains("WebDataInput.WebTextEdit", Assert.Throws<LicenseException>(() => new WebTextEdit()).Message);
        Assert.Contains("WebDataInput.WebNumericEdit", Assert.Throws<LicenseException>(() => new WebNumericEdit()).Message);
    }

    [Fact]
    public void SpinButtonsKeepChangedStateAndClampSpeed()
    {
        SpinButtons spin = new SpinButtons(null, true);
        Assert.False(spin.HasData());
        // 10 is clamped to 6.
        spin.SpeedUpRate = 10;
        Assert.Equal(6, spin.SpeedUpRate);
        spin.Display = ButtonDisplay.OnRight;
        spin.Delta = 5;
        // Only changed values make HasData true, and they survive the round trip. Reset clears
        // them.
        SpinButtons copy = RoundTrip(spin, new SpinButtons(null, false));
        Assert.True(copy.HasData());
        Assert.Equal(ButtonDisplay.OnRight, copy.Display);
        Assert.Equal(5, copy.Delta);
        copy.Reset();
        Assert.False(copy.HasData());
    }

    [Fact]
    public void ButtonsAppearanceKeepsButtonStylesInViewState()
    {
        ButtonsAppearance buttons = new ButtonsAppearance(null, true);
        // ToString is "" while nothing is set and "(Set)" once anything is.
        Assert.Equal("", buttons.ToString());
        buttons.ButtonStyle.BorderDetails.ColorTop = Color.Red;
        Assert.True(buttons.HasData());
        buttons.ButtonDisabledStyle.BackColor = Color.Gray;
        buttons.CustomButtonDisplay = ButtonDisplay.OnLeft;
        ButtonsAppearance copy = RoundTrip(buttons, new ButtonsAppearance(null, false));
        Assert.Equal(ButtonDisplay.OnLeft, copy.CustomButtonDisplay);
        Assert.Equal(Color.Gray, copy.ButtonDisabledStyle.BackColor);
        Assert.Equal(Color.Red, copy.ButtonStyle.BorderDetails.ColorTop);
        Assert.Equal("(Set)", copy.ToString());
        copy.Reset();
        Assert.False(copy.HasData());
    }

    [Fact]
    public void ClientSideEventsCopyAndRestoreHandlers()
    {
        ClientSideEvents events = new ClientSideEvents(true);
        Assert.False(events.HasData());
        events.CustomButtonPress = "CallDictionaryOnClickControl";
        ClientSideEvents copy = new ClientSideEvents();
        copy.Copy(RoundTrip(events, new ClientSideEvents()));
        Assert.Equal("CallDictionaryOnClickControl", copy.CustomButtonPress);
        Assert.True(copy.HasData());
        // Copying an object whose handler is unset keeps the existing handler.
        copy.Copy(new ClientSideEvents());
        Assert.Equal("CallDictionaryOnClickControl", copy.CustomButtonPress);
    }

    [Fact]
    public void ImageButtonClickRaisesButtonEventArgsOnlyWhenEnabled()
    {
        WebImageButton button = new WebImageButton { ID = "btOk", Text = "OK" };
        object args = null;
        button.Click += (s, e) => args = e;
        ((IPostBackEventHandler)button).RaisePostBackEvent("");
        Assert.IsType<ButtonEventArgs>(args);
        args = null;
        // A disabled button raises no Click on postback.
        button.Enabled = false;
        ((IPostBackEventHandler)button).RaisePostBackEvent("");
        Assert.Null(args);
    }

    [Fact]
    public void ImageButtonRendersSubmitWithItsImageAndScript()
    {
        WebImageButton button = new WebImageButton { ID = "btOk", Text = "<OK>" };
        button.Attributes["onclick"] = "SaveCondition(); return false;";
        button.RoundedCorners.ImageUrl = "ok.gif";
        button.RoundedCorners.MaxWidth = 100;
        Assert.True(button.RoundedCorners.HasData());
        StringWriter html = new StringWriter();
        button.RenderControl(new HtmlTextWriter(html));
        Assert.Contains("type=\"submit\" name=\"btOk\"", html.ToString());
        Assert.Contains("onclick=\"SaveCondition(); return false;\"", html.ToString());
        // Text is HTML-encoded ("<OK>" becomes "&lt;OK&gt;") and follows the image with an empty
        // alt.
        Assert.Contains("<img src=\"ok.gif\" alt=\"\" />&lt;OK&gt;</button>", html.ToString());
        button.RoundedCorners.Reset();
        Assert.False(button.RoundedCorners.HasData());
    }
}
