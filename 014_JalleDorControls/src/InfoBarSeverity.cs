/*
 * Lists four info bar severity levels, from informational through success and warning to error.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls;

public enum InfoBarSeverity : byte
{
    Informational,
    Success,
    Warning,
    Error
}
