/*
 * Pairs an event kind with its handler for HandlerStore's single shape.
 */
using System;

namespace JalleDor.UI
{
    internal readonly record struct SingleHandler(EventKind Kind, Delegate Handler);
}
