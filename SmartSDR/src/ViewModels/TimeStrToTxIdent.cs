/*
 * Converts a UTC time string in HH:mm:ss'Z' form into the transmitter ident letter whose slot
 * contains that time. It returns empty text for non-string or empty input and "?" when parsing
 * fails, and it supports only one-way binding.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;

namespace SmartSDR.ViewModels
{
    public class TimeStrToTxIdent : IValueConverter
    {
        public const int SEC_PER_TX_IDENT_PER_WINDOW = 600;
        public const int TX_IDENTS_PER_WINDOW = 24;
        /// <summary>
        /// 24 slots of 600 s make a 14,400 s (four-hour) window that repeats through the day.
        /// </summary>
        public const int SEC_PER_WINDOW = SEC_PER_TX_IDENT_PER_WINDOW * TX_IDENTS_PER_WINDOW;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string time_str || string.IsNullOrEmpty(time_str))
            {
                return string.Empty;
            }

            try
            {
                var t = DateTime.ParseExact(time_str, "HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

                // For example, "13:25:00Z" is 48,300 s; 48,300 mod 14,400 = 5,100, and 5,100 / 600
                // = 8, which gives 'I'.
                int idx = ((int)Math.Round(t.TimeOfDay.TotalSeconds) % SEC_PER_WINDOW) / SEC_PER_TX_IDENT_PER_WINDOW;

                if (idx >= TX_IDENTS_PER_WINDOW || idx < 0) throw new Exception($"Invalid time {time_str}");

                char ident = (char)(65 + idx);
                return ident.ToString();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
            return "?";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
