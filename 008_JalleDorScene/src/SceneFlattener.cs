/*
 * Converts a layer tree into one serial display list by replaying each layer into a single
 * DrawingContext in tree order. Each layer is bracketed by Save and Restore. Inside that bracket
 * it applies its transform, clip, mask, an optional group layer and its scroll translation, then
 * draws its own content and recurses into its children. Every state change is therefore undone
 * before the next sibling draws.
 */
using System;
using JalleDor.Graphics;

namespace JalleDor.Scene;

/// Собирает дерево слоёв в обычный вырожденный `DisplayList` (`PP`-14, `DP`-14).
public static class SceneFlattener
{
    /// Produces a contract-valid serial display list without reordering layer draws.
    /// The context is closed with balanced save/restore, transform, clip and layer calls.
    public static DisplayList Flatten(LayerNode root)
    {
        ArgumentNullException.ThrowIfNull(root);

        using var context = new DrawingContext(initialCapacity: 256);
        AppendLayer(context, root);
        return context.Finish();
    }

    internal static void AppendLayer(DrawingContext context, LayerNode layer)
    {
        var props = layer.Props;
        // This Save is matched by the Restore at the end, which scopes the transform, clips and
        // scroll to this layer and its descendants.
        context.Save();
        if (!props.Transform.IsIdentity)
        {
            context.Transform(props.Transform);
        }
        if (layer.Clip is { } roundClip)
        {
            if (roundClip.IsRect)
            {
                context.ClipRect(roundClip.Rect);
            }
            else
            {
                context.ClipRoundRect(roundClip);
            }
        }
        // A mask on an effect layer is applied as a further round-rect clip on top of the layer
        // clip.
        if (layer is EffectLayer { Mask: { } mask })
        {
            context.ClipRoundRect(mask);
        }

        var groupOpacity = ClampOpacity(props.Opacity);
        var effect = layer as EffectLayer;
        // A group layer is pushed only when opacity is below 1, or when an effect layer has a
        // filter or a non-normal blend. A plain layer at opacity 0.5 gets a group with Normal
        // blend and no filter.
        var grouped = groupOpacity < 1f
            || (effect is not null
                && (effect.Filter is not null
                    || effect.BlendMode != BlendMode.Normal));
        if (grouped)
        {
            var options = new LayerOptions(
                groupOpacity,
                effect?.BlendMode ?? BlendMode.Normal,
                layer.Bounds,
                effect?.Filter);
            context.PushLayer(in options);
        }

        // The scroll translation comes after PushLayer, so the group bounds stay in unscrolled
        // coordinates while content and children shift.
        var scroll = props.ScrollOffset;
        if (scroll.X != 0f || scroll.Y != 0f)
        {
            context.Translate(-scroll.X, -scroll.Y);
        }

        // A surface layer draws only its fallback when one is present, and a backdrop layer draws
        // only when it has a filter. Other layer types draw nothing of their own.
        switch (layer)
        {
            case ContentLayer { Content: var content }:
                context.DrawDisplayList(content);
                break;
            case SurfaceLayer { Fallback: var fallback } when fallback is not null:
                context.DrawDisplayList(fallback);
                break;
            case BackdropLayer { Filter: { } filter, Shape: var shape }:
                context.DrawBackdrop(shape, filter);
                break;
        }

        for (var i = 0; i < layer.Children.Count; i++)
        {
            AppendLayer(context, layer.Children[i]);
        }

        // PopLayer must come before Restore so the calls unwind in the reverse order of their
        // push.
        if (grouped)
        {
            context.PopLayer();
        }
        context.Restore();
    }

    /// <summary>
    /// NaN becomes fully opaque, which avoids a group layer, and other values are clamped; 1.5
    /// gives 1 and -0.2 gives 0.
    /// </summary>
    private static float ClampOpacity(float value)
        => float.IsNaN(value) ? 1f : Math.Clamp(value, 0f, 1f);
}
