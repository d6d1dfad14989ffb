/*
 * Shared helpers: message boxes that stay above every other window, including those shown from a
 * worker thread, and the field validators the request details view runs. Each validator returns
 * an empty string for a good value and a short message naming the fault otherwise, so results can
 * be appended to one another.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace PICSWorkstation
{
    public static class Utility
    {
        /// <summary>
        /// Forms that accept a DateTime value, besides the culture's own DateTime text.
        /// </summary>
        private static readonly string[] DateFormats = new string[] { "yyyyMMdd", "yyyyMMddHHmmss", "MMddyyyy" };

        public static void ShowAlwaysOnTopMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            ShowAlwaysOnTopResponseMessage(text, caption, buttons, icon, defaultButton);
        }

        /// <summary>
        /// The box is owned by a hidden top-most form, so it stays in front of the workstation's
        /// windows; the button pressed is returned.
        /// </summary>
        public static DialogResult ShowAlwaysOnTopResponseMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            using (Form owner = new Form())
            {
                owner.TopMost = true;
                owner.ShowInTaskbar = false;
                return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
            }
        }

        public static string IsEmptyOrNull(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "Value is empty";
            return "";
        }

        public static string CharacterRangeOK(string value, int minLength, int maxLength)
        {
            int length = (value == null) ? 0 : value.Length;
            if (length < minLength || length > maxLength)
                return "Length must be " + minLength + " to " + maxLength + " characters";
            return "";
        }

        public static string IsThisDate(string value, bool required)
        {
            DateTime date;
            if (string.IsNullOrEmpty(value))
                return required ? "Date is required" : "";
            if (DateTime.TryParse(value, out date) ||
                DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return "";
            return "Not a valid date";
        }

        public static string MaxNumberOK(string value, Int64 maxValue)
        {
            Int64 number;
            if (!Int64.TryParse(value, out number))
                return "Not a whole number";
            if (number > maxValue)
                return "Number is above " + maxValue;
            return "";
        }

        /// <summary>
        /// Accepts what NCMDInterface.ConvertBoolToInt accepts: a whole number, or true or false
        /// in any case.
        /// </summary>
        public static string CheckBoolean(string value)
        {
            int number;
            bool flag;
            if (int.TryParse(value, out number) || bool.TryParse(value, out flag))
                return "";
            return "Not true, false or a number";
        }
    }
}
