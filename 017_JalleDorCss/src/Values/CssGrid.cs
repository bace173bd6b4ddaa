/*
 * Byte-backed kinds that tag the parts of a grid definition: line names, tracks and repeats, each
 * track's form and breadth, line placement, and auto-flow direction.
 */
namespace JalleDor.Css.Values
{
    public enum CssGridComponentKind : byte { LineNames, Track, Repeat }
    public enum CssGridRepeatKind : byte { Count, AutoFill, AutoFit }
    public enum CssGridTrackForm : byte { Breadth, MinMax, FitContent }
    public enum CssGridBreadthKind : byte { Auto, Length, Flex, MinContent, MaxContent }
    public enum CssGridLineKind : byte { Auto, Line, Span }
    public enum CssGridAutoFlow : byte { Row, Column, RowDense, ColumnDense }
}
