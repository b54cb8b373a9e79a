using System;
using System.ComponentModel;
using System.Globalization;

namespace Infragistics.WebUI.WebDataInput
{
    // Типы WebDataInput, на которые ссылаются исходники и страницы, но которых нет в папке

    public enum BrowserTarget
    {
        Auto,
        UpLevel,
        DownLevel
    }

    public enum ButtonDisplay
    {
        None,
        OnLeft,
        OnRight
    }

    public enum ButtonRoundedCornersType
    {
        Auto
    }

    // Номер стандартного рисунка кнопки для WebTextEdit.ImagePath (2 - вариант "b")
    public enum DefaultTriangleImages
    {
        /// <summary>
        /// These values are passed as ints to WebTextEdit.ImagePath, so the numbers must not
        /// change.
        /// </summary>
        Normal = 1,
        Normal1 = 2
    }

    // Значения WebTextEdit.editType (4 - числовой редактор)
    public enum EditType
    {
        /// <summary>
        /// The explicit numbers are the values of WebTextEdit.editType and must not be renumbered.
        /// </summary>
        CurrencyEdit = 5,
        PercentEdit = 6
    }

    public enum InvalidValueType
    {
        Invalid
    }

    // Наименьшее число знаков после запятой
    public enum MinDecimalPlaces
    {
        None,
        One
    }

    // Режимы до Float включительно сохраняют дробную часть
    public enum NumericDataMode
    {
        Double,
        Decimal,
        Float,
        Long,
        Ulong,
        Int,
        Uint,
        Short,
        Ushort,
        Sbyte,
        Byte,
        Text
    }

    public enum SelectionOnFocus
    {
        CaretToEnd,
        SelectAll
    }

    public enum StylePreset
    {
        NoChange
    }

    public static class StylePresetFromCode
    {
        // NoChange - единственный набор: оформление элемента остаётся его собственным
        public static void Preset(WebTextEdit edit, StylePreset preset, bool apply)
        {
        }
    }

    public class ButtonEventArgs : EventArgs
    {
    }

    public class ValueChangeEventArgs : EventArgs
    {
        public readonly object NewValue;
        public readonly object OldValue;
        /// <summary>
        /// A handler can set Cancel; the other two fields are fixed when the object is created.
        /// </summary>
        public bool Cancel;

        public ValueChangeEventArgs(object newValue, object oldValue)
        {
            NewValue = newValue;
            OldValue = oldValue;
        }
    }

    public class InvalidNumberEventArgs : EventArgs
    {
        public readonly string Text;
        public readonly InvalidValueType Type;
        public readonly double Value;

        public InvalidNumberEventArgs(string text, InvalidValueType type, double value)
        {
            Text = text;
            Type = type;
            Value = value;
        }
    }

    public delegate void ValueChangeHandler(object sender, ValueChangeEventArgs e);

    public delegate void CustomButtonPressHandler(object sender, EventArgs e);

    public delegate void EnterKeyPressHandler(object sender, EventArgs e);

    public delegate void InvalidNumberHandler(object sender, InvalidNumberEventArgs e);

    // double, где NaN (значение не задано) - пустая строка
    public class StringDoubleConverter : DoubleConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string s = value as string;
            // An empty or whitespace-only string such as "  " converts to NaN. Null and any other
            // value go to DoubleConverter.
            return s != null && s.Trim().Length == 0 ? double.NaN : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // NaN converts back to "", so a value that was never set survives a round trip through
            // its string form.
            return destinationType == typeof(string) && value is double && double.IsNaN((double)value) ? "" : base.ConvertTo(context, culture, value, destinationType);
        }
    }

    // Значение редактора (строка или число) в строку и обратно; строку разбирает сам редактор
    public class ValueStringConverter : StringConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            IFormattable f = value as IFormattable;
            // Numbers are formatted in the requested culture; for example, 1.5 in a German culture
            // gives "1,5". Strings and other values that are not IFormattable go to
            // StringConverter.
            return destinationType == typeof(string) && f != null ? f.ToString(null, culture) : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
