/*
 * Parses text such as "1.5rem", "-2" or "50%" into a number and an optional unit. It returns null
 * unless a number is followed by nothing, by a single %, or by ASCII letters only.
 */
namespace JalleDor.Tailwind.Compilation;

internal readonly struct Dimension
{
    public readonly double Number;
    public readonly string? Unit;

    private Dimension(double n, string? unit)
    {
        Number = n;
        Unit = unit;
    }

    /// <summary>Parses a dimension (number plus optional unit).</summary>
    public static Dimension? Parse(string input)
    {
        // Accepts an optional leading sign, then digits with at most one dot.
        int i = 0;
        int len = input.Length;
        if (i < len && (input[i] == '+' || input[i] == '-'))
            i++;
        int digitStart = i;
        int lastDigit = -1;
        bool seenDot = false;
        while (i < len)
        {
            char c = input[i];
            if (c >= '0' && c <= '9')
            {
                if (lastDigit == -1)
                    lastDigit = i;
                i++;
            }
            else if (c == '.' && !seenDot)
            {
                seenDot = true;
                lastDigit = -1;
                i++;
            }
            else
            {
                break;
            }
        }

        // Requires at least one digit, and a digit after any dot: "5." and "." fail, while ".5" is
        // accepted.
        if (i == digitStart || input[i - 1] == '.' || lastDigit == -1)
            return null;

        string valueStr = input.Substring(0, i);
        string? unit = null;
        if (i < len)
        {
            // % is a unit only as the final character. Otherwise everything after the number must
            // be ASCII letters, so "1.5.2" and "2px3" fail.
            if (input[i] == '%' && i == len - 1)
            {
                unit = "%";
            }
            else
            {
                for (int j = i; j < len; j++)
                {
                    char ch = input[j];
                    if ((ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z'))
                        return null;
                }
                unit = input.Substring(i);
            }
        }

        // Js.Number converts the numeric prefix, and a NaN result also yields null.
        double number = Tailwind.Internal.Js.Number(valueStr);
        if (double.IsNaN(number))
            return null;
        return new Dimension(number, unit);
    }
}
