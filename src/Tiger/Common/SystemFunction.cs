using System;

namespace Tiger.Common
{
    /// <summary>
    /// String helpers of the company library.
    /// </summary>
    public static class SystemFunction
    {
        /// <summary>
        /// The first n characters of the string, or the whole string when it is shorter.
        /// </summary>
        public static string Left(string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// The last n characters of the string, or the whole string when it is shorter.
        /// </summary>
        public static string Right(string value, int length)
        {
            return value.Length <= length ? value : value.Substring(value.Length - length, length);
        }
    }
}
