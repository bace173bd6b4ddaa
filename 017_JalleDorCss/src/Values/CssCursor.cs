/*
 * Cursor preset keywords stored as bytes: general and status cursors come first, then selection,
 * drag-and-drop, the resize directions and the two zoom cursors. Auto is zero, so a
 * default-initialized value means auto.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace JalleDor.Css.Values;

/// <summary>
/// The <c>cursor</c> presets
/// </summary>
public enum CssCursor : byte {
    Auto,
    Default,
    None,
    ContextMenu,
    Help,
    Pointer,
    Progress,
    Wait,
    Cell,
    Crosshair,
    Text,
    VerticalText,
    Alias,
    Copy,
    Move,
    NoDrop,
    NotAllowed,
    Grab,
    Grabbing,
    AllScroll,
    ColResize,
    RowResize,
    NResize,
    EResize,
    SResize,
    WResize,
    NeResize,
    NwResize,
    SeResize,
    SwResize,
    EwResize,
    NsResize,
    NeswResize,
    NwseResize,
    ZoomIn,
    ZoomOut,
}
