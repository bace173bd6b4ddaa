/*
 * Selects the hide check: reference hidden, or floating element escaped.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum HideStrategy : byte
{
    ReferenceHidden,
    Escaped
}
