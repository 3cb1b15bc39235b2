/*
 * Formats values for display through String.Format by handing itself out as the custom formatter.
 * The format names "distance", "seconds_duration" and "minutes_duration" become readable text. Any
 * other format string is first swapped for a registered replacement and then passed to the value's
 * own formatting. The replacement table is static, so entries added through AddFormatReplacer
 * apply to every instance.
 */
using System;

namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// Summary description for FriendlyFormatter.
	/// </summary>
	public class FriendlyFormatter : IFormatProvider, ICustomFormatter
	{
        static System.Collections.Hashtable _formatReplacers=new System.Collections.Hashtable();
        
        public static void AddFormatReplacer(string key,string replace)
        {
            // Keys and replacements are both strings, and adding an existing key overwrites its
            // earlier replacement.
            _formatReplacers[key] = replace;
        }

        public object GetFormat(Type formatType)
        {
            // Returning itself only for ICustomFormatter is what makes String.Format route each
            // placeholder to Format; every other request gets null.
            if (formatType == typeof(System.ICustomFormatter))
            {
                return this;
            }
            return null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            switch (format)
            {
                case "distance":
                    long distance = System.Convert.ToInt64(arg);
                    // Values below 100 are shown in whole metres. From 100 up the value is divided
                    // by 1000 and shown to one decimal, so 50 gives "50 Metres" and 1500 gives
                    // "1.5 Kms".
                    if (distance < 100)
                        return string.Format("{0} Metres", distance);
                    return string.Format("{0:0.0} Kms", distance / new decimal(1000));
                
                case "seconds_duration":
                    TimeSpan span = TimeSpan.MinValue;
                    // A TimeSpan argument is used as it is; any other argument is converted to a
                    // whole number of seconds.
                    if ( arg is TimeSpan )
                        span = (TimeSpan)arg;
                    else
                    {
                        long seconds = System.Convert.ToInt64(arg);
                        // 90 gives 1 Minute 30 Seconds.
                        span = new TimeSpan(seconds * TimeSpan.TicksPerSecond);
                    }
                    // 0 - 59
                    if (span.TotalSeconds < 60)
                        return string.Format("{0} Seconds",(int)span.TotalSeconds);
                    // 1 Minute %d Seconds (60-120)
                    if (span.TotalSeconds < 120)
                        return string.Format("1 Minute {0} Seconds", span.Seconds);
                    // %d Minutes %d Seconds (120 < 3600)
                    if (span.TotalSeconds < 3600)
                        return string.Format("{0} Minutes {1} Seconds",(int)span.TotalMinutes, span.Seconds);
                    // 1 Hour %d Minutes %d Seconds (3600 < 7200)
                    if (span.TotalSeconds < 7200)
                        return string.Format("1 Hour {0} Minutes {1} Seconds", span.Minutes, span.Seconds);
                    // %d Hours %d Minutes(7200)
                    return string.Format("{0} Hours {1} Minutes {2} Seconds", (int)span.TotalHours, span.Minutes, span.Seconds);
                
                case "minutes_duration":
                    span = TimeSpan.MinValue;
                    if (arg is TimeSpan)
                        span = (TimeSpan)arg;
                    else
                    {
                        long minutes = System.Convert.ToInt64(arg);
                        // 130 gives "2 Hours 10 Minutes".
                        span = new TimeSpan(minutes * TimeSpan.TicksPerMinute);
                    }
                    // Uses the same banding in minutes, so 45 gives "45 Minutes" and 90 gives "1
                    // Hour 30 Minutes".
                    if (span.TotalMinutes < 60)
                        return string.Format("{0} Minutes", (int)span.TotalMinutes);
                    if (span.TotalMinutes < 120)
                        return string.Format("1 Hour {0} Minutes", span.Minutes);
                    return string.Format("{0} Hours {1} Minutes", (int)span.TotalHours, span.Minutes);
            } 
            // Only formats other than the three names above reach this point, and a format equal
            // to a registered key is replaced by its mapped format string.
            foreach (string replacerKey in _formatReplacers.Keys)
            {
                if (format == replacerKey)
                {
                    format = (string)_formatReplacers[replacerKey];
                }
            }
						// IFormattable values use the possibly replaced format and the caller's
						// provider; any other value falls back to ToString and ignores the format.
						IFormattable formattable = arg as IFormattable;
						if (formattable != null)
						{
							return formattable.ToString(format, formatProvider);
						}
						else
						{
							return arg.ToString();
						}
        }
    }
}
