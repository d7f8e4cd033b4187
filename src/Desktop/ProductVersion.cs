using System;

namespace DordaRia.Desktop
{
    // Dotted product versions ("1.10.0"), compared part by part as numbers.
    public static class ProductVersion
    {
        // Below 0 when a is older than b, 0 when equal, above 0 when newer. A leading "v" is
        // ignored, a missing part counts as 0, and so does a part that is not a number.
        public static int Compare(string a, string b)
        {
            var x = Parts(a);
            var y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = i < x.Length ? Number(x[i]) : 0;
                long q = i < y.Length ? Number(y[i]) : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        static string[] Parts(string v)
        {
            v = (v ?? "").Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            return v.Split('.');
        }

        static long Number(string part)
        {
            return long.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
    }
}
