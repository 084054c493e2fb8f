/*
 * Shortens a Guid's text form to its first and last few characters joined by "..", to keep log
 * lines compact.
 */
using System;

namespace Brarovo.Front.Api.VeldeDex.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var guidString = orderId.ToString();

            // The default Guid string is 36 characters, so any count of 18 or more, or zero or
            // less, returns the full string; with 4 the result is like "1a2b..9f0e".
            if (showCharsCount >= guidString.Length / 2 || showCharsCount <= 0)
            {
                return guidString;
            }

            return guidString.Substring(0, showCharsCount) + ".." + guidString.Substring(guidString.Length - showCharsCount, showCharsCount);
        }
    }
}
