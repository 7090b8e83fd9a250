/*
 * Parsing and validation helpers that the State classes use to turn device text into typed values.
 * Most of the parsers fall back to a fixed value (0, false, a caller-chosen enum member or the
 * none address) instead of throwing on text they cannot read. Callers therefore cannot tell a bad
 * value from a genuine zero or false.
 */
namespace BrivoLin
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    internal static class Extensions
    {
        /// <summary>
        /// Trims before cutting, so "  abcdef " with maxLength 3 gives "abc"; null and empty are
        /// returned unchanged.
        /// </summary>
        internal static string Truncate(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var trimmed = value.Trim();
            return trimmed.Length > maxLength ? trimmed.Substring(0, maxLength) : trimmed;
        }

        /// <summary>
        /// The name match ignores case, and numeric text is accepted too. The parsed value is kept
        /// only when Enum.IsDefined confirms it; otherwise noMatch is returned.
        /// </summary>
        internal static T ParseEnum<T>(this string value, T noMatch = default) where T : struct
        {
            Enum.TryParse(value, true, out T result);

            return Enum.IsDefined(typeof(T), result) ? result : noMatch;
        }

        /// <summary>
        /// Converts the number via its decimal text, then applies the same IsDefined check as the
        /// string overload.
        /// </summary>
        internal static T ParseEnum<T>(this uint value, T noMatch = default) where T : struct
        {
            var result = (T) Enum.Parse(typeof(T), value.ToString(), true);

            return Enum.IsDefined(typeof(T), result) ? result : noMatch;
        }

        internal static uint ParseUInt(this string value)
        {
            return uint.TryParse(value, out var result) ? result : 0;
        }

        internal static uint ParseHexUInt(this string value)
        {
            // Expects bare hex digits: "1A" gives 26, while "0x1A" or empty text gives 0.
            return uint.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out var result) ? result : 0;
        }

        internal static ushort ParseUShort(this string value)
        {
            // Values past 65535, such as "70000", fail the parse and give 0.
            return ushort.TryParse(value, out var result) ? result : (ushort) 0;
        }

        internal static bool ParseBool(this string value)
        {
            // Only "1", "on" or "true", in any case, give true; every other string is false.
            return value == "1" || value.ToUpper() == "ON" || value.ToUpper() == "TRUE";
        }

        internal static string ParseIpAddress(this string address)
        {
            return (IPAddress.TryParse(address, out var result) ? result : IPAddress.None).ToString();
        }

        internal static bool IsNotValidIpAddress(this string address)
        {
            if (!IPAddress.TryParse(address, out var result))
                return true;

            var notIPv4 = !result.AddressFamily.Equals(AddressFamily.InterNetwork); // not IPv4
            var isAny = result.Equals(IPAddress.Any); // is Any address
            var isBroadcast = result.Equals(IPAddress.Broadcast); // is Broadcast address

            return notIPv4 || isAny || isBroadcast;
        }
    }
}
