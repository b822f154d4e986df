/*
 * Code-behind for a dialog that edits a decimal value with a small two-operand calculator, rounded
 * to a given number of decimal places. Button clicks, key presses, typed characters and clipboard
 * text all go through handleNum and handleOp, which build the left operand, the operator and the
 * right operand as strings. equal_Click evaluates them and stores the result through Value, which
 * resets that state and redraws the display. The last window position is kept in a static field,
 * so the next dialog opens where the previous one was closed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MahApps.Metro.Controls;

namespace ELM.View
{
    public partial class CalculatorWindow : MetroWindow
    {
        /// <summary>
        /// A value of (-1, -1) means no calculator has been closed yet in this process, so the
        /// constructor centres the window on its owner instead.
        /// </summary>
        private static Point m_lastWindowPos = new Point(-1, -1);

        /// <summary>
        /// This is the value the dialog opened with, and reset_Click restores it.
        /// </summary>
        private decimal m_initialValue;
        private int m_decimalPlaces;
        private string m_numberFormat;

        public CalculatorWindow(Decimal initialValue, int decimalPlaces)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            if(m_lastWindowPos.X == -1)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = m_lastWindowPos.X;
                Top = m_lastWindowPos.Y;
            }

            m_decimalPlaces = decimalPlaces;
            // With 2 decimal places this builds "{0:0.##}", and with 0 places "{0:0}".
            m_numberFormat = "{0:0";
            if (m_decimalPlaces > 0)
            {
                m_numberFormat += ".";
                for(int i = 0; i < m_decimalPlaces; ++i)
                    m_numberFormat += "#";
            }
            m_numberFormat += "}";
            
            decimal val = initialValue;
            m_initialValue = val;
            // Going through the Value setter rather than the field also formats the left operand
            // and enters the waiting state, so the first digit typed replaces the shown number
            // instead of being appended to it.
            Value = val;

            // Typed "+" and "-" characters are sent to handleOp, and every other character is
            // ignored by that handler.
            TextInput += CalculatorWindow_TextInput;
            Closed += CalculatorWindow_Closed;
        }

        private void CalculatorWindow_Closed(object? sender, EventArgs e)
        {
            // The saved position is read by the constructor of the next instance.
            m_lastWindowPos = new Point(Left, Top);
        }

        private void CalculatorWindow_TextInput(object sender, TextCompositionEventArgs e)
        {
            if(e.Text == "+")
            {
                handleOp("+");
            }
            else if(e.Text == "-")
            {
                handleOp("-");
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // If the display shows a result or the untouched opening value, Return accepts the
            // dialog. Otherwise it evaluates the pending input and stays open, so a second Return
            // then accepts.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                if (m_waitingForFirstNum)
                {
                    accept_Click(null, null);
                }
                else
                {
                    equal_Click(null, null);
                }
                return;
            }
            if (e.Key == Key.Back)
            {
                del_Click(null, null);
                return;
            }

            if (e.Key == Key.D0 || e.Key == Key.NumPad0) { handleNum("0"); }
            else if (e.Key == Key.D1 || e.Key == Key.NumPad1) { handleNum("1"); }
            else if (e.Key == Key.D2 || e.Key == Key.NumPad2) { handleNum("2"); }
            else if (e.Key == Key.D3 || e.Key == Key.NumPad3) { handleNum("3"); }
            else if (e.Key == Key.D4 || e.Key == Key.NumPad4) { handleNum("4"); }
            else if (e.Key == Key.D5 || e.Key == Key.NumPad5) { handleNum("5"); }
            else if (e.Key == Key.D6 || e.Key == Key.NumPad6) { handleNum("6"); }
            else if (e.Key == Key.D7 || e.Key == Key.NumPad7) { handleNum("7"); }
            else if (e.Key == Key.D8 || e.Key == Key.NumPad8) 
            {
                // While Shift is held, the 8 key (main row or keypad) is not entered as a digit.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    return;
                }
                handleNum("8");
            }
            else if (e.Key == Key.D9 || e.Key == Key.NumPad9) { handleNum("9"); }
            else if (e.Key == Key.OemPlus || e.Key == Key.Add) { handleOp("+"); }
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract) { handleOp("-"); }
            else if (e.Key == Key.Divide) { handleOp("/"); }
            else if (e.Key == Key.Multiply) { handleOp("*"); }
            else if (e.Key == Key.OemComma || e.Key == Key.OemPeriod) { handleNum("."); }
            else if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                paste();
            }
        }

        /// <summary>
        /// Assigning Value is the single reset point: it rounds and formats the number into the
        /// left operand, clears the operator and the right operand, and marks the display as one
        /// that the next digit replaces.
        /// </summary>
        public decimal Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                m_leftNum = dToS(value);
                m_waitingForFirstNum = true;
                m_op = string.Empty;
                m_rightNum = string.Empty;
                updateDisplay();
            }
        }

        /// <summary>
        /// Clipboard text is parsed with the invariant culture, so a sign, thousands separators and
        /// a decimal point are allowed, e.g. "1,234.5". The parsed number is rounded and formatted,
        /// then fed one character at a time through handleNum so it follows the same rules as
        /// typing. Any clipboard error is swallowed.
        /// </summary>
        private void paste()
        {
            try
            {
                if (!System.Windows.Clipboard.ContainsText())
                    return;
                string text = System.Windows.Clipboard.GetText();
                if(decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
                {
                    string number = dToS(result);
                    for (int i = 0; i < number.Length; ++i)
                    {
                        handleNum(number[i].ToString());
                    }
                }
            }
            catch
            { }
        }
        
        private void del_Click(object? sender, RoutedEventArgs e)
        {
            // While an operator is pending, only the right operand is trimmed, and the operator
            // stays in place even when the right operand is already empty.
            if (m_op != "")
            {
                if (m_rightNum != "")
                    m_rightNum = m_rightNum.Substring(0, m_rightNum.Length - 1);
            }
            else
            {
                if (m_leftNum != "")
                {
                    // Deleting from the left operand counts as editing it, so the next digit is
                    // appended instead of replacing the whole number.
                    m_waitingForFirstNum = false;
                    m_leftNum = m_leftNum.Substring(0, m_leftNum.Length - 1);
                }
            }
            updateDisplay();
        }

        private void reset_Click(object? sender, RoutedEventArgs e)
        {
            Value = m_initialValue;
        }

        private void num_Click(object? sender, RoutedEventArgs e)
        {
            string? num = (sender as Button)?.Content as string;
            handleNum(num);
        }

        private void handleNum(string num)
        {
            if(m_op != "")
            {
                // Any digit after an operator ends the waiting state, so a later Return evaluates
                // the input instead of accepting it.
                m_waitingForFirstNum = false;
                handleNumFor(num, ref m_rightNum);
            }
            else
            {
                if (m_waitingForFirstNum)
                {
                    // The first number has been modified
                    m_waitingForFirstNum = false;
                    m_leftNum = "";
                }
                handleNumFor(num, ref m_leftNum);
            }

            updateDisplay();
        }

        private void handleNumFor(string num, ref string s)
        {
            // A backspace character adds nothing, because deletion goes through del_Click.
            if (num == "\b")
            {
                return;
            }
            else if (num == "." && s.Contains(".", StringComparison.Ordinal))
            {
                return;
            }
            else
            {
                s += num;
            }
        }

        private void updateDisplay()
        {
            string num = m_leftNum;
            // The display joins the parts with spaces, e.g. "12 + 3", or "12 + " before the right
            // operand is typed.
            if(!string.IsNullOrEmpty(m_op))
            {
                num += " " + m_op + " ";
            }
            if(!string.IsNullOrEmpty(m_rightNum))
            {
                num += m_rightNum;
            }
            displayBox.Text = num;
        }

        private void op_Click(object? sender, RoutedEventArgs e)
        {
            string? op = (sender as Button)?.Content as string;
            handleOp(op);
        }

        private void handleOp(string? op)
        {
            // An operator needs a left operand, so once all its digits have been deleted, operator
            // input is ignored.
            if(string.IsNullOrEmpty(m_leftNum))
            {
                return;
            }

            // This chains operations: with "2 + 3" shown, pressing "*" first evaluates to 5
            // through Value and then shows "5 * ".
            if (!string.IsNullOrEmpty(m_rightNum))
            {
                // we can calculate first
                equal_Click(null, null);
            }

            m_op = op;
            updateDisplay();
        }

        private void equal_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // If the input is incomplete, the left operand is only parsed again and rounded,
                // e.g. "1.239" with 2 places becomes "1.24".
                if (m_op == "" || m_rightNum == "")
                {
                    Value = sToD(m_leftNum);
                    return;
                }
                decimal left = sToD(m_leftNum);
                decimal right = sToD(m_rightNum);
                switch (m_op)
                {
                    case "+":
                        Value = left + right;
                        break;
                    case "-":
                        Value = left - right;
                        break;
                    case "*":
                        Value = left * right;
                        break;
                    case "/":
                        Value = left / right;
                        break;
                }
            }
            catch { Value = m_value; }
        }

        private void accept_Click(object? sender, RoutedEventArgs e)
        {
            // Any pending input is evaluated first, so accepting "10 + 5" leaves Value at 15.
            equal_Click(null, null);
            DialogResult = true;
            Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Throws on empty or malformed text, and equal_Click catches the exception.
        /// </summary>
        private decimal sToD(string data)
        {
            return System.Convert.ToDecimal(data, CultureInfo.InvariantCulture);
        }

        private string dToS(decimal data)
        {
            // Rounds before formatting, e.g. 1.005 with 2 places gives "1" under "{0:0.##}".
            return string.Format(CultureInfo.InvariantCulture, m_numberFormat, Math.Round(data, m_decimalPlaces));
        }

        /// <summary>
        /// Operands are kept as typed text and converted only when evaluated, so partial input such
        /// as "4." can still be displayed.
        /// </summary>
        private string m_leftNum = "";
        private string m_rightNum = "";
        /// <summary>
        /// True while the left operand shows a result or the opening value, which the next digit
        /// should replace.
        /// </summary>
        private bool m_waitingForFirstNum = true;
        private string m_op = "";
        /// <summary>
        /// Holds the last assigned or evaluated number, and equal_Click falls back to it when
        /// evaluation fails.
        /// </summary>
        private decimal m_value;
    }
}
