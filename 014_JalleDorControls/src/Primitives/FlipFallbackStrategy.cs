/*
 * When flipping, choose the best-fitting placement or fall back to the initial one.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum FlipFallbackStrategy : byte
{
    BestFit,
    InitialPlacement
}
