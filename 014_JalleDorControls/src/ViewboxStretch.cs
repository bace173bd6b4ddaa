/*
 * Two viewbox stretch options, None and Uniform, backed by the default int.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls;

public enum ViewboxStretch
{
    None,
    Uniform
}
