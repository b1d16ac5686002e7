/*
 * Parses a string to a double using the current culture, accepting signs, thousands separators, a
 * decimal point and exponents, and reports failure by returning false.
 */
using System.Globalization;

namespace Alveren.Feanor.Biz
{
    public static class StringExtenions
    {

        public static bool TryParseToDouble(this string s, out double value)
        {
            value = 0;
            try
            {
                NumberStyles style;
                style = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                    | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                    | NumberStyles.AllowDecimalPoint
                    | NumberStyles.AllowThousands
                    | NumberStyles.AllowExponent;
                // No format provider is given, so the current culture decides the separators:
                // under en-US " -1,234.5e2 " parses to -123450.
                value = double.Parse(s, style);
            }
            catch {
                // Any parse exception, including a null or malformed string, ends here, and value
                // stays 0.
                return false;
            }
            return true;
        }
    }
}
