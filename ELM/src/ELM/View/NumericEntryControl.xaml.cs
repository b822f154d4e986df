/*
 * A TextBox that edits one decimal Value, kept between MinValue and MaxValue and truncated to
 * DecimalPlaces. Typed text is parsed in updateValueFromText and passed to updateValue.
 * updateValue coerces the value, rewrites the text and pushes the result through SetCurrentValue.
 * The ValueProperty callback then calls updateValue again and raises ValueChanged. Arrow keys,
 * page keys, the wheel and right-button dragging change the value by Increment or LargeIncrement.
 * All paths share _formatString and _formatDivisor, which onDecimalPlacesChanged must fill before
 * any value is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;
using System.Linq;

namespace ELM.View
{
	public partial class NumericEntryControl : TextBox
	{
		/// <summary>
		/// Handlers receive the control itself and read Value from it.
		/// </summary>
		public delegate void ValueChangedHandler(NumericEntryControl control);

		/// <summary>
		/// Raised from onValueChanged after the text has been refreshed, so changes that come from
		/// a binding raise it too.
		/// </summary>
		public event ValueChangedHandler ValueChanged;

		/// <summary>
		/// When MaxValue changes, onMaxValueChanged can pull Value down; the default leaves the
		/// range open.
		/// </summary>
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(decimal.MaxValue, onMaxValueChanged));

		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(decimal.MinValue, onMinValueChanged));

		/// <summary>
		/// The default is 2 places; the callback rebuilds the format string and divisor.
		/// </summary>
		public static readonly DependencyProperty DecimapPlacesProperty = DependencyProperty.Register(nameof(DecimalPlaces), typeof(int), typeof(NumericEntryControl), new PropertyMetadata(2, onDecimalPlacesChanged));

		/// <summary>
		/// Value binds two-way by default, and coerceValue clamps and truncates every set before
		/// onValueChanged runs.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(decimal), typeof(NumericEntryControl), new FrameworkPropertyMetadata(decimal.Zero, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onValueChanged, coerceValue));

		/// <summary>
		/// Increment is the step for the arrow keys and the wheel, and the amount per pixel when
		/// dragging.
		/// </summary>
		public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(nameof(Increment), typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(decimal.One));

		public static readonly DependencyProperty LargeIncrementProperty = DependencyProperty.Register(nameof(LargeIncrement), typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(new decimal(5)));

		/// <summary>
		/// Holds the composite format built by onDecimalPlacesChanged and used by updateValue for
		/// non-hex text.
		/// </summary>
		private string _formatString;

		/// <summary>
		/// Holds 10 to the power of the decimal places, which coerceValue uses to truncate.
		/// </summary>
		private decimal _formatDivisor;

		/// <summary>
		/// Holds Value as it was at focus time; updateValueFromText falls back to it when the text
		/// does not parse.
		/// </summary>
		private decimal _previousValue;

		private bool m_isTextChanged;

		//Range adjustment by wheeling or dragging
		private bool m_isDragAndChangeValue;

		/// <summary>
		/// Drag changes are measured from this point and m_dragStartValue, so the total horizontal
		/// movement sets the value rather than adding up step by step.
		/// </summary>
		private Point m_dragStartPoint;

		private decimal m_dragStartValue;

		/// <summary>
		/// Stays true from GotFocus until LostFocus; during that time typed text is not parsed
		/// until Enter is pressed or focus leaves.
		/// </summary>
		private bool m_isEditing;

		/// <summary>
		/// Loads the XAML, which sets _textbox to this box, gives the default DecimalPlaces its format
		/// (a default value raises no change) and wires the handlers below to the box's own events.
		/// </summary>
		public NumericEntryControl()
		{
			InitializeComponent();
			onDecimalPlacesChanged(this, new DependencyPropertyChangedEventArgs(DecimapPlacesProperty, 0, DecimalPlaces));
			TextChanged += _textbox_TextChanged;
			GotFocus += _textbox_GotFocus;
			LostFocus += _textbox_LostFocus;
			PreviewTextInput += _textbox_PreviewTextInput;
			PreviewKeyDown += _textbox_PreviewKeyDown;
			PreviewMouseRightButtonDown += _textbox_PreviewMouseRightButtonDown;
			PreviewMouseRightButtonUp += _textbox_PreviewMouseRightButtonUp;
			PreviewMouseMove += _textbox_PreviewMouseMove;
			MouseWheel += NumericEntryControl_MouseWheel;
		}

		/// <summary>
		/// When true, Enter is marked handled, so it does not travel further along the route.
		/// </summary>
		public bool EatEnterKey { get; set; }

		/// <summary>
		/// Shows and reads the value as hexadecimal, as Art-Net universes are shown when the project displays them so.
		/// </summary>
		public bool HexDisplay
		{
			get { return m_hexDisplay; }
			// Rewrites the text at once in the new base.
			set { m_hexDisplay = value; updateValue(Value); }
		}

		private bool m_hexDisplay;

		public decimal Value

		{
			get
			{
				return (decimal)base.GetValue(ValueProperty);
			}
			set
			{
				base.SetValue(ValueProperty, value);
			}
		}

		public int DecimalPlaces
		{
			get
			{
				return (int)base.GetValue(DecimapPlacesProperty);
			}
			set
			{
				base.SetValue(DecimapPlacesProperty, value);
			}
		}

		public decimal MaxValue
		{
			get
			{
				return (decimal)base.GetValue(MaxValueProperty);
			}
			set
			{
				base.SetValue(MaxValueProperty, value);
			}
		}

		public decimal MinValue
		{
			get
			{
				return (decimal)base.GetValue(MinValueProperty);
			}
			set
			{
				base.SetValue(MinValueProperty, value);
			}
		}

		public decimal Increment
		{
			get
			{
				return (decimal)base.GetValue(IncrementProperty);
			}
			set
			{
				base.SetValue(IncrementProperty, value);
			}
		}

		public decimal LargeIncrement
		{
			get
			{
				return (decimal)base.GetValue(LargeIncrementProperty);
			}
			set
			{
				base.SetValue(LargeIncrementProperty, value);
			}
		}

		/// <summary>
		/// When false, changing MinValue or MaxValue leaves Value alone, and changing DecimalPlaces
		/// does not refresh the text.
		/// </summary>
		public bool AdjustValueOnMinMaxChanged { get; set; } = true;


		//Range adjustment by wheeling or dragging
		private void _textbox_PreviewMouseMove(object sender, MouseEventArgs a)
		{
			if (m_isDragAndChangeValue)
			{
				Point position = a.GetPosition(_textbox);
				double deltaX = position.X - m_dragStartPoint.X;
				// With Increment 1, a start value of 10 and a move of 4.5 pixels to the right,
				// this gives 14.5; with 0 places coerceValue then truncates it to 14.
				decimal actualValue = ((decimal)deltaX) * Increment;
				updateValue(Math.Max(Math.Min(m_dragStartValue + actualValue, MaxValue), MinValue));
				a.Handled = true;
			}
		}

		private void _textbox_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs a)
		{
			if (m_isDragAndChangeValue)
			{
				endDragAndChangeValue();
				a.Handled = true;
			}
		}

		private void endDragAndChangeValue()
		{
			if (m_isDragAndChangeValue)
			{
				_textbox.ReleaseMouseCapture();
				m_isDragAndChangeValue = false;
				_textbox.Cursor = null;
			}
		}

		private void _textbox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs a)
		{
			// Capturing the mouse keeps move and button-up events arriving after the pointer
			// leaves the box.
			_textbox.CaptureMouse();
			m_dragStartPoint = a.GetPosition(_textbox);
			m_isDragAndChangeValue = true;
			m_dragStartValue = Value;
			_textbox.Cursor = Cursors.SizeWE;
			a.Handled = true;
		}

		private void NumericEntryControl_MouseWheel(object sender, MouseWheelEventArgs a)
		{
			// The wheel acts only when the box has focus; otherwise the event is left unhandled.
			if (_textbox.IsFocused)
			{
				if (a.Delta > 0)
				{
					IncrementValue();
				}
				else
				{
					DecrementValue();
				}
				a.Handled = true;
			}
		}

		private static object coerceValue(DependencyObject d, object value)
		{
			NumericEntryControl control = d as NumericEntryControl;
			if (control != null)
			{
				return control.coerceValue((decimal)value);
			}
			return null;
		}

		private static void onValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as NumericEntryControl).onValueChanged((decimal)e.NewValue);
		}

		/// <summary>
		/// Reads Value rather than newValue; both hold the already coerced number.
		/// </summary>
		private void onValueChanged(decimal newValue)
		{
			updateValue(Value);
			this.ValueChanged?.Invoke(this);
		}

		private void _textbox_TextChanged(object sender, TextChangedEventArgs a)
		{
			// Text typed during editing is parsed later, on Enter or on losing focus.
			if (!m_isEditing)
			{
				updateValueFromText();
			}
		}

		public void setFocus()
		{
			Focus();
			_textbox.Focus();
		}

		private void _textbox_GotFocus(object sender, RoutedEventArgs a)
		{
			// SelectAll is queued on the dispatcher, so it runs after the current focus handling
			// has finished.
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				_textbox.SelectAll();
			});
			_previousValue = Value;
			m_isEditing = true;
			m_isTextChanged = false;
		}

		private void _textbox_LostFocus(object sender, RoutedEventArgs a)
		{
			m_isEditing = false;
			endDragAndChangeValue();
			updateValueFromText();
		}

		private void updateValueFromText()
		{
			decimal result = default(decimal);
			bool corrected = false;
			// In hex mode, text that fails to parse as hex falls through to the decimal parse, so
			// "1.5" still reads as 1.5 and "1F" reads as 31.
			if (m_hexDisplay && long.TryParse(_textbox.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hex))
			{
				result = hex;
			}
			else if (!decimal.TryParse(_textbox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
			{
				corrected = true;
				result = _previousValue;
			}
			if (!corrected)
			{
				if (result > MaxValue)
				{
					result = MaxValue;
					corrected = true;
				}
				else if (result < MinValue)
				{
					result = MinValue;
					corrected = true;
				}
			}
			m_isTextChanged = false;
			updateValue(result);
		}

		private void updateValue(decimal value)
		{
			value = coerceValue(value);
			// Hex mode casts to long, dropping any fraction, so 255 shows as "FF"; otherwise
			// {0:#0.00} shows a coerced 3.14 as "3.14".
			string text = m_hexDisplay ? ((long)value).ToString("X", CultureInfo.InvariantCulture) : string.Format(CultureInfo.InvariantCulture, _formatString, value);
			_textbox.Text = text;
			// SetCurrentValue keeps any binding in place. A disabled control shows the coerced
			// text but leaves Value unchanged.
			if (Value != value && base.IsEnabled)
			{
				SetCurrentValue(ValueProperty, value);
			}
		}

		private decimal coerceValue(decimal value)

		{
			if (value > MaxValue)
			{
				value = MaxValue;
			}
			else if (value < MinValue)
			{
				value = MinValue;
			}
			// Truncates toward zero. With 2 places, 1.239 becomes 123.9, then 123, then 1.23, and
			// -1.239 becomes -1.23.
			value = Math.Truncate(value * _formatDivisor) / _formatDivisor;
			return value;
		}

		private static void onMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			NumericEntryControl control = d as NumericEntryControl;
			decimal newMax = (decimal)e.NewValue;
			// A value above the new maximum is reset only when the control is enabled and
			// AdjustValueOnMinMaxChanged is set; the set then goes through coerceValue.
			if (control.Value > newMax && control.IsEnabled && control.AdjustValueOnMinMaxChanged)
			{
				control.SetCurrentValue(ValueProperty, newMax);
			}
		}

		private static void onMinValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			NumericEntryControl control = d as NumericEntryControl;
			decimal newMin = (decimal)e.NewValue;
			if (control.Value < newMin && control.IsEnabled && control.AdjustValueOnMinMaxChanged)
			{
				control.SetCurrentValue(ValueProperty, newMin);
			}
		}

		private static void onDecimalPlacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			NumericEntryControl control = d as NumericEntryControl;
			int decimalPlaces = (int)e.NewValue;
			if (decimalPlaces < 0)
			{
				decimalPlaces = 0;
			}
			// With a negative DecimalPlaces, decimalPlaces is raised to 0, so the divisor is 1 and the
			// values are whole numbers.
			decimal formatDivisor = (decimal)Math.Pow(10.0, decimalPlaces);
			if (decimalPlaces == 0)
			{
				formatDivisor = decimal.One;
			}
			control._formatDivisor = formatDivisor;
			// The composite format gives fixed decimals: with 2 places it is {0:#0.00}, so 1.5
			// shows as 1.50; with none it is {0:0}.
			string format = "{0:#0.";
			if (decimalPlaces == 0)
			{
				format = "{0:0";
			}
			for (int i = 0; i < decimalPlaces; i++)
			{
				format += "0";
			}
			format += "}";
			control._formatString = format;
			if (control.AdjustValueOnMinMaxChanged)
			{
				control.updateValue(control.Value);
			}
		}

		private void _textbox_PreviewTextInput(object sender, TextCompositionEventArgs a)
		{
			// A minus sign is always let through, whatever MinValue is.
			if (a.Text == "-")
			{
				return;
			}
			if (!IsNumericInput(a.Text))
			{
				a.Handled = true;
			}
			else
			{
				m_isTextChanged = true;
			}
		}

		private bool IsNumericInput(string text)
		{
			int dotCount = 0;
			foreach (char c in text)
			{
				// When negatives are allowed, a '-' anywhere in the input accepts the whole input
				// without checking the other characters.
				if (c == '-' && MinValue < decimal.Zero)
				{
					return true;
				}
				// In hexadecimal display the letters A to F are digits too.
				if (!char.IsDigit(c) && c != '.' && !(m_hexDisplay && Uri.IsHexDigit(c)))
				{
					return false;
				}
				if (c == '.')
				{
					dotCount++;
				}
			}
			// Only dots in this one input are counted, not dots already in the box; any dot is
			// refused when there are 0 places.
			if (dotCount > 1 || (dotCount > 0 && DecimalPlaces == 0))
			{
				return false;
			}
			return true;
		}

		private void _textbox_PreviewKeyDown(object sender, KeyEventArgs a)
		{
			Key key = a.Key;
			switch (key)
			{
				case Key.Up:
				IncrementValue();
				break;
				case Key.Down:
				DecrementValue();
				break;
				case Key.PageUp:
				// The event is not marked handled; updateValue still coerces the result after this
				// clamp.
				updateValue(Math.Min(Value + LargeIncrement, MaxValue));
				break;
				case Key.PageDown:
				updateValue(Math.Max(Value - LargeIncrement, MinValue));
				break;
				case Key.Return:
				// Enter commits the text and then selects it all, so the next input replaces it.
				updateValueFromText();
				_textbox.SelectAll();
				a.Handled = EatEnterKey;
				break;
				case Key.Space:
				// Space is swallowed, so it never reaches the text.
				a.Handled = true;
				break;
				// These keys fall through with no action and keep their normal caret movement.
				case Key.End:
				case Key.Home:
				case Key.Left:
				case Key.Right:
				break;
			}
			// Ctrl+Z and Ctrl+Y run Undo and Redo on the active window instead of the TextBox's
			// own undo; if no window is active, nothing happens.
			if ((a.KeyboardDevice.Modifiers & ModifierKeys.Control) > ModifierKeys.None)
			{
				Window window = Application.Current.Windows.OfType<Window>().FirstOrDefault((Window w) => w.IsActive);
				if (window != null)
				{
					key = a.Key;
					if (key != Key.Y)
					{
						if (key == Key.Z)
						{
							ApplicationCommands.Undo.Execute(null, window);
							a.Handled = true;
						}
					}
					else
					{
						ApplicationCommands.Redo.Execute(null, window);
						a.Handled = true;
					}
				}
			}
		}

		//Range adjustment by wheeling or dragging
		public void IncrementValue()
		{
			// With Value 9.5, Increment 1 and MaxValue 10, the result is clamped to 10.
			updateValue(Math.Min(Value + Increment, MaxValue));
		}

		public void DecrementValue()
		{
			updateValue(Math.Max(Value - Increment, MinValue));
		}
	}
}
