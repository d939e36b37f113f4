/*
 * Formats sizes for people to read, German style: "512 B", "1,5 MB", "2,3 GB".
 */
using System.Globalization;

namespace TorsaNia
{
    public static class Fmt
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB", "PB" };

        /// <summary>Größe in Byte lesbar, mit einer Nachkommastelle ab 1 KB.</summary>
        public static string Bytes(long n)
        {
            if (n < 1024) return n.ToString(CultureInfo.InvariantCulture) + " B";
            double v = n;
            int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < Units.Length - 1);
            return v.ToString("0.0", CultureInfo.GetCultureInfo("de-DE")) + " " + Units[i];
        }
    }
}
