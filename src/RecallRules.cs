/*
 * Holds the recall rules that need no Unity state. They clamp a stored ready time to a remaining
 * cooldown, read that time back from text, format seconds, parse an item requirement list and test
 * a displacement against a limit. The methods are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ScrollOfEscape
{
    /// <summary>Pure rules and parsing, separated from Unity state.</summary>
    internal static class RecallRules
    {
        internal static double CooldownRemaining(long readyAtTicks, long nowTicks, double cooldownSeconds)
        {
            // NaN, zero, negative and infinite cooldowns all mean no wait, and the negated test is
            // what sends NaN to this branch.
            if (!(cooldownSeconds > 0.0) || double.IsInfinity(cooldownSeconds))
            {
                return 0.0;
            }

            // Subtracting as doubles avoids long overflow. A ready time 50,000,000 ticks ahead is
            // 5 seconds, capped at the cooldown so a far-ahead value never exceeds one full
            // cooldown.
            double remaining = ((double)readyAtTicks - (double)nowTicks) / TimeSpan.TicksPerSecond;
            return remaining > 0.0 ? Math.Min(remaining, cooldownSeconds) : 0.0;
        }

        internal static long ParseTicks(string value)
        {
            long ticks;
            // Null or unparsable text gives 0, a ready time long past, so the cooldown reads as
            // over.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) ? ticks : 0L;
        }

        internal static string FormatDuration(double seconds)
        {
            // Seconds round up, so 0.2 shows as 1s. Then 125 gives 2m 5s, 120 gives 2m, and 3725
            // gives 1h 2m with seconds dropped, while NaN and negatives give 0s.
            int total = seconds > 0.0 ? (int)Math.Ceiling(Math.Min(seconds, int.MaxValue)) : 0;
            if (total < 60)
            {
                return total + "s";
            }

            if (total < 3600)
            {
                return total % 60 == 0 ? (total / 60) + "m" : (total / 60) + "m " + (total % 60) + "s";
            }

            return (total / 3600) + "h " + ((total % 3600) / 60) + "m";
        }

        /// <summary>Parses "Item[:amount],Item[:amount]" into ordered pairs, merging duplicates.</summary>
        internal static bool TryParseRequirements(string text, out List<KeyValuePair<string, int>> result, out string error)
        {
            result = new List<KeyValuePair<string, int>>();
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "the list is empty";
                return false;
            }

            string[] items = text.Split(',');
            foreach (string raw in items)
            {
                string item = raw.Trim();
                if (item.Length == 0)
                {
                    continue;
                }

                int colon = item.IndexOf(':');
                string name = (colon < 0 ? item : item.Substring(0, colon)).Trim();
                int amount = 1;
                bool amountOk = colon < 0 || int.TryParse(item.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount);
                // Empty names, names with a space, a bad number after the colon and amounts
                // outside 1..9999 fail. On failure, result keeps the pairs parsed before the bad
                // item.
                if (name.Length == 0 || name.IndexOf(' ') >= 0 || !amountOk || amount < 1 || amount > 9999)
                {
                    error = "'" + item + "'";
                    return false;
                }

                // Names match case-sensitively, and first appearances keep their order.
                int existing = result.FindIndex(pair => pair.Key == name);
                if (existing < 0)
                {
                    result.Add(new KeyValuePair<string, int>(name, amount));
                }
                else
                {
                    // Repeating an item adds to it, e.g. "Wood:20,Wood:40" needs sixty Wood.
                    result[existing] = new KeyValuePair<string, int>(name, result[existing].Value + amount);
                }
            }

            // Input of only commas and spaces, such as ",,", ends here.
            if (result.Count == 0)
            {
                error = "the list is empty";
                return false;
            }

            return true;
        }

        internal static bool Moved(float dx, float dy, float dz, float limit)
        {
            // Squared lengths avoid a square root, and the negated comparison makes NaN input
            // count as moved.
            return !(dx * dx + dy * dy + dz * dz <= limit * limit);
        }
    }
}
