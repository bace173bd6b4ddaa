/*
 * Flex main-axis directions, row or column, each with a reversed form.
 */
using System.Buffers;
using System.Collections.Immutable;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssFlexDirection : byte {
    Row,
    RowReverse,
    Column,
    ColumnReverse,
}
