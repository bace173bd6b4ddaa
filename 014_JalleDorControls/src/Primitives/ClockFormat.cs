/*
 * Chooses between twelve-hour and twenty-four-hour time display, stored as a byte.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum ClockFormat : byte
{
    TwelveHour,
    TwentyFourHour
}
