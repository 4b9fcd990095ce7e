/*
 * Converts an average period in hours to the nearest whole minute (0.25 h gives 15). NaN, negative
 * values and values whose minute count would exceed int range are rejected with an error text, and
 * the output stays 0.
 */
using System;

namespace AOLUtils
{
    public static class NumericalUtils
    {
        // an average period in hours as whole minutes
        public static string AveragePeriodDoubleToInt(double dAveragePeriodInHours, out int iAveragePeriodInMinutes)
        {
            iAveragePeriodInMinutes = 0;
            if (double.IsNaN(dAveragePeriodInHours) || dAveragePeriodInHours < 0 || dAveragePeriodInHours * 60 > int.MaxValue)
                return "Invalid average period (hours): " + dAveragePeriodInHours.ToString(AOLConstants.Culture_enUS) + "\r\nRoutine=NumericalUtils.AveragePeriodDoubleToInt";
            iAveragePeriodInMinutes = (int)Math.Round(dAveragePeriodInHours * 60.0);
            return "";
        }
    }
}
