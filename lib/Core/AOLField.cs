/*
 * Wraps one raw value read from the configuration database and converts it on demand. Every
 * numeric, boolean and date getter goes through GetDoubleValue, so null and DBNull read as 0,
 * false, or the OLE date zero, and dates travel as OLE automation numbers.
 */
using System;
using System.Globalization;

namespace AOLUtils
{
    // One field value of a configuration record, as read from the configuration database.
    public class AOLField
    {
        public object Value;
        public AOLField(object oValue) { Value = oValue; }

        public bool IsNull => Value == null || Value is DBNull;
        public string GetStringValue() => IsNull ? "" : Convert.ToString(Value, CultureInfo.InvariantCulture);
        public double GetDoubleValue()
        {
            if (IsNull) return 0;
            if (Value is DateTime dt) return dt.ToOADate();
            // A string is tried first as an invariant-culture number, then as a boolean: "3.5"
            // gives 3.5, "True" gives 1, and "no" or "False" gives 0.
            if (Value is string s) return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : (bool.TryParse(s, out bool b) && b ? 1 : 0);
            return Convert.ToDouble(Value, CultureInfo.InvariantCulture);
        }
        public float GetFloatValue() => (float)GetDoubleValue();
        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public int GetIntValue() => (int)Math.Round(GetDoubleValue());
        public short GetShortValue() => (short)GetIntValue();
        public bool GetBoolValue() => GetDoubleValue() != 0;
        public DateTime GetDateTimeValue() => DateTime.FromOADate(GetDoubleValue());
    }
}
