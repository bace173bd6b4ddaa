/*
 * Flags for the inline and block axes; Both combines them into the value 3.
 */
using System;
using System.Collections.Immutable;

namespace JalleDor.Css.Media {
[Flags]
internal enum ContainerAxes : byte {
    None = 0,
    Inline = 1 << 0,
    Block = 1 << 1,
    Both = Inline | Block,
}

}
