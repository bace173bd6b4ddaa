/*
 * Display keywords as single bytes, grouped as basic flow, flex, grid, other boxes including None,
 * the table parts, list-item, and the two WebKit box forms. Inline is zero, the default.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssDisplay : byte {
    Inline,
    Block,

    Flex,
    InlineFlex,

    Grid,
    InlineGrid,

    InlineBlock,
    FlowRoot,
    Contents,
    None,

    Table,
    InlineTable,
    TableRowGroup,
    TableHeaderGroup,
    TableFooterGroup,
    TableRow,
    TableCell,
    TableColumnGroup,
    TableColumn,
    TableCaption,
    ListItem,

    // Webkit

    WebkitBox,
    WebkitInlineBox,
}
