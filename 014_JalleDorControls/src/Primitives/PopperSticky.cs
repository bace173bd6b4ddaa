/*
 * Two sticky modes for a popper: Partial or Always.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum PopperSticky : byte
{
    Partial,
    Always
}
