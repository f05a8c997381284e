// Stand-in for the Xceed WPF toolkit's DateTimePicker, TimePicker and IntegerUpDown: text boxes
// that the user types a value into, where empty text is a null Value.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    using System;
    using System.Windows.Controls;

    public enum DateTimeFormat
    {
        FullDateTime,
        ShortDate
    }

    /// <summary>
    /// Keeps Value and the text in step; text that does not parse leaves Value as it is.
    /// </summary>
    public abstract class ValueTextBox<T> : TextBox where T : struct
    {
        private T? value;
        private bool syncing;

        public event EventHandler ValueChanged;

        public T? Value
        {
            get { return value; }
            set
            {
                if (Nullable.Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                if (!syncing)
                {
                    syncing = true;
                    Text = value.HasValue ? FormatValue(value.Value) : "";
                    syncing = false;
                }
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected abstract string FormatValue(T value);

        protected abstract bool TryParseValue(string text, out T value);

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (syncing)
            {
                return;
            }
            syncing = true;
            if (string.IsNullOrWhiteSpace(Text))
            {
                Value = null;
            }
            else if (TryParseValue(Text.Trim(), out var parsed))
            {
                Value = parsed;
            }
            syncing = false;
        }
    }

    public class DateTimePicker : ValueTextBox<DateTime>
    {
        public DateTimeFormat Format { get; set; }

        /// <summary>
        /// Any format other than ShortDate is shown with the short date and time pattern ("g") in
        /// this stub, unlike Xceed, which shows FullDateTime with the culture's full date and time
        /// pattern.
        /// </summary>
        protected override string FormatValue(DateTime value) => value.ToString(Format == DateTimeFormat.ShortDate ? "d" : "g");

        protected override bool TryParseValue(string text, out DateTime value) => DateTime.TryParse(text, out value);
    }

    public class TimePicker : ValueTextBox<DateTime>
    {
        protected override string FormatValue(DateTime value) => value.ToLongTimeString();

        protected override bool TryParseValue(string text, out DateTime value) => DateTime.TryParse(text, out value);
    }

    public class IntegerUpDown : ValueTextBox<int>
    {
        public int Minimum { get; set; } = int.MinValue;

        protected override string FormatValue(int value) => value.ToString();

        protected override bool TryParseValue(string text, out int value) => int.TryParse(text, out value) && value >= Minimum;
    }
}
