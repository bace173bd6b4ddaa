/*
 * Serves four Overlay protocol commands against a target's overlay host and tracks, per target,
 * which session last set the highlight, the inspect mode and the show options. Each handler reads
 * and validates its parameters first, calls RequireStillEnabled, applies the change to the
 * overlay, and then records its session as owner under _gate, re-reading IsDomainEnabled inside
 * that lock; if the domain is no longer enabled there, it undoes its own change and throws
 * DomainNotEnabled. SessionDisabledFor pulls that session's entries out of the three maps under
 * the same lock and only then posts overlay resets to each target's UI thread, while ForgetTarget
 * drops a target's entries without touching its overlay.
 */
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The Overlay domain. Highlight, pick and measure are per-target and exclusive: the last command wins.
/// A queued overlay command re-checks that its session is still enabled when it reaches the UI thread,
/// so a session that disconnects right after sending one cannot change the overlay behind the next
/// owner's back. The agent hides the highlight and returns to normal mode when their owner disables the
/// domain or goes away.
/// </summary>
public sealed class OverlayDevToolsDomain : DevToolsDomain
{
    /// <summary>
    /// An empty category array is passed, so this domain declares no diagnostic categories to the
    /// base class.
    /// </summary>
    internal OverlayDevToolsDomain() : base("Overlay", Array.Empty<DiagnosticCategory>())
    {
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        // All four commands are registered with mutating: true, since each one changes what the
        // target's overlay shows.
        InspectionProtocol.Add(methods, "highlightNode", HighlightNode, mutating: true);
        InspectionProtocol.Add(methods, "hideHighlight", HideHighlight, mutating: true);
        InspectionProtocol.Add(methods, "setInspectMode", SetInspectMode, mutating: true);
        InspectionProtocol.Add(methods, "setShowOptions", SetShowOptions, mutating: true);
    }

    /// <summary>
    /// Guards all three ownership maps; every overlay call and every Emit in this class happens
    /// outside this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A session's disable hides the highlight only on targets listed here for that session.
    /// </summary>
    private readonly Dictionary<DevToolsTarget, DevToolsSession> _highlightOwner = new();
    private readonly Dictionary<DevToolsTarget, DevToolsSession> _modeOwner = new();
    /// <summary>
    /// Stores the applied options together with their session; SessionDisabledFor matches on the
    /// session half only.
    /// </summary>
    private readonly Dictionary<DevToolsTarget, (DevToolsSession Session, OverlayShowOptions Options)> _showOptions = new();

    private JsonValue? HighlightNode(DevToolsCallContext ctx)
    {
        var overlay = InspectionProtocol.RequireOverlay(ctx);
        var nodeId = ctx.GetInt64("nodeId");
        var config = ParseConfig(ctx.GetOptionalObject("config"));
        // Parsing runs before this check, so a bad nodeId or config fails with no overlay change.
        InspectionProtocol.RequireStillEnabled(ctx, this);
        // When the overlay reports the node missing, NodeNotFound is thrown and the owner map is
        // left as it was.
        if (!overlay.HighlightNode(nodeId, config))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        // The owner is recorded only after the highlight is drawn; if the session is no longer
        // enabled at that point, the fresh highlight is hidden again and the call fails.
        if (!TrySetOwner(_highlightOwner, ctx))
        {
            overlay.HideHighlight();
            throw InspectionProtocol.DomainNotEnabled(this);
        }
        return null;
    }

    private JsonValue? HideHighlight(DevToolsCallContext ctx)
    {
        var overlay = InspectionProtocol.RequireOverlay(ctx);
        InspectionProtocol.RequireStillEnabled(ctx, this);
        overlay.HideHighlight();
        lock (_gate)
        {
            // Clears the owner whichever session set it, so a later disable of that session hides
            // nothing on this target.
            _highlightOwner.Remove(ctx.Target);
        }
        return null;
    }

    private JsonValue? SetInspectMode(DevToolsCallContext ctx)
    {
        var overlay = InspectionProtocol.RequireOverlay(ctx);
        // The match is case-sensitive: any other string, including "Pick", throws InvalidParams
        // before the overlay is touched.
        var mode = ctx.GetString("mode") switch
        {
            "none" => InspectMode.None,
            "pick" => InspectMode.Pick,
            "measure" => InspectMode.Measure,
            _ => throw DevToolsProtocolException.InvalidParams(
                "Parameter 'mode' must be \"none\", \"pick\" or \"measure\".", new JsonObject { ["parameter"] = "mode" })
        };
        InspectionProtocol.RequireStillEnabled(ctx, this);
        overlay.SetInspectMode(mode);
        // Switching to None drops the owner with no further enable re-check; pick and measure go
        // through TrySetOwner and fall back to None if it fails.
        if (mode == InspectMode.None)
        {
            lock (_gate)
            {
                _modeOwner.Remove(ctx.Target);
            }
        }
        else if (!TrySetOwner(_modeOwner, ctx))
        {
            overlay.SetInspectMode(InspectMode.None);
            throw InspectionProtocol.DomainNotEnabled(this);
        }
        return null;
    }

    private JsonValue? SetShowOptions(DevToolsCallContext ctx)
    {
        var overlay = InspectionProtocol.RequireOverlay(ctx);
        // Missing booleans default to false and a missing or null layoutGrids to an empty list, so
        // each call sends a complete option set.
        var options = new OverlayShowOptions
        {
            LayoutGrids = ParseNodeIds(ctx, "layoutGrids"),
            Rulers = ctx.GetBoolean("rulers", false),
            HitTargets = ctx.GetBoolean("hitTargets", false),
            Touches = ctx.GetBoolean("touches", false)
        };
        InspectionProtocol.RequireStillEnabled(ctx, this);
        overlay.SetShowOptions(options);
        bool stillEnabled;
        // Same check as TrySetOwner, written out here because this map stores a (session, options)
        // pair rather than a session.
        lock (_gate)
        {
            stillEnabled = ctx.Session.IsDomainEnabled(this);
            if (stillEnabled)
            {
                _showOptions[ctx.Target] = (ctx.Session, options);
            }
        }
        if (!stillEnabled)
        {
            // On failure the overlay goes back to a fresh OverlayShowOptions, not to the options
            // it held before this call.
            ShowDefaults(overlay);
            throw InspectionProtocol.DomainNotEnabled(this);
        }
        return null;
    }

    private static IReadOnlyList<long> ParseNodeIds(DevToolsCallContext ctx, string name)
    {
        // Absent or JSON null means no ids; any other non-array, or an element that is not an
        // integer from 1 to 9007199254740991, throws InvalidParams naming the parameter. Example:
        // [3, 7] yields {3, 7}, while [3, 0] or ["3"] fails.
        var value = ctx.Params[name];
        if (value is null || value is JsonNull)
        {
            return Array.Empty<long>();
        }
        if (value is not JsonArray array)
        {
            throw DevToolsProtocolException.InvalidParams(
                $"Parameter '{name}' must be an array of node ids.", new JsonObject { ["parameter"] = name });
        }
        var ids = new long[array.Count];
        for (var i = 0; i < ids.Length; i++)
        {
            if (array[i] is not JsonNumber n || !n.TryGetInt64(out var id) || id <= 0 || id > 9007199254740991L)
            {
                throw DevToolsProtocolException.InvalidParams(
                    $"Parameter '{name}' must be an array of node ids.", new JsonObject { ["parameter"] = name });
            }
            ids[i] = id;
        }
        return ids;
    }

    private static void ShowDefaults(OverlayHost? overlay)
    {
        try
        {
            // A null overlay is skipped, and NotSupportedException from the host is swallowed so
            // that exception does not escape the reset.
            overlay?.SetShowOptions(new OverlayShowOptions());
        }
        catch (NotSupportedException)
        {
            // No overlay, nothing to reset.
        }
    }

    private bool TrySetOwner(Dictionary<DevToolsTarget, DevToolsSession> owners, DevToolsCallContext ctx)
    {
        lock (_gate)
        {
            // Read under _gate, the lock SessionDisabledFor holds while removing this session's
            // entries, so the check and the store cannot be split by that removal.
            if (!ctx.Session.IsDomainEnabled(this))
            {
                return false;
            }
            owners[ctx.Target] = ctx.Session;
            return true;
        }
    }

    private static HighlightConfig ParseConfig(JsonObject? o)
    {
        var config = new HighlightConfig();
        if (o is null)
        {
            return config;
        }
        // Only keys that are present and non-null override the HighlightConfig defaults; for
        // example {"showInfo": false} changes ShowInfo alone and keeps every color.
        config.ShowInfo = Bool(o, "showInfo", config.ShowInfo);
        config.ShowRulers = Bool(o, "showRulers", config.ShowRulers);
        config.ShowExtensionLines = Bool(o, "showExtensionLines", config.ShowExtensionLines);
        // Colors must be strings accepted by Color.TryParse; a number or an unparsable string
        // throws InvalidParams with a parameter such as "config.contentColor".
        config.ContentColor = ColorValue(o, "contentColor", config.ContentColor);
        config.PaddingColor = ColorValue(o, "paddingColor", config.PaddingColor);
        config.BorderColor = ColorValue(o, "borderColor", config.BorderColor);
        config.MarginColor = ColorValue(o, "marginColor", config.MarginColor);
        return config;
    }

    private static bool Bool(JsonObject o, string name, bool fallback)
    {
        var value = o[name];
        if (value is null || value is JsonNull)
        {
            return fallback;
        }
        // Only a JSON boolean is accepted; a string "true" or the number 1 throws.
        if (value is JsonBoolean b)
        {
            return b.GetBoolean();
        }
        throw BadConfig(name, "a boolean");
    }

    private static Color ColorValue(JsonObject o, string name, Color fallback)
    {
        var value = o[name];
        if (value is null || value.IsNull)
        {
            return fallback;
        }
        if (value is JsonString s && Color.TryParse(s.Value, out var color))
        {
            return color;
        }
        throw BadConfig(name, "a color string \"#rrggbbaa\"");
    }

    private static DevToolsProtocolException BadConfig(string name, string expected) =>
        DevToolsProtocolException.InvalidParams($"config.{name} must be {expected}.",
            new JsonObject { ["parameter"] = "config." + name });

    internal override void SessionDisabledFor(DevToolsSession session)
    {
        // Targets are gathered under the lock, and the overlay calls are posted only after it is
        // released.
        var hide = new List<DevToolsTarget>();
        var leave = new List<DevToolsTarget>();
        var reset = new List<DevToolsTarget>();
        lock (_gate)
        {
            Take(_highlightOwner, session, hide);
            Take(_modeOwner, session, leave);
            foreach (var kv in _showOptions)
            {
                if (kv.Value.Session == session)
                {
                    reset.Add(kv.Key);
                }
            }
            foreach (var target in reset)
            {
                _showOptions.Remove(target);
            }
        }
        foreach (var target in hide)
        {
            // Entries for targets of another agent are still dropped from the maps, but their
            // overlays are left alone.
            if (target.Agent == Agent)
            {
                target.RunOnUIThread(() => target.Overlay?.HideHighlight());
            }
        }
        foreach (var target in leave)
        {
            if (target.Agent == Agent)
            {
                target.RunOnUIThread(() => target.Overlay?.SetInspectMode(InspectMode.None));
            }
        }
        foreach (var target in reset)
        {
            if (target.Agent == Agent)
            {
                // The overlay is read now and captured, whereas the hide and leave lambdas read
                // target.Overlay when they run on the UI thread.
                var overlay = target.Overlay;
                target.RunOnUIThread(() => ShowDefaults(overlay));
            }
        }
    }

    private static void Take(Dictionary<DevToolsTarget, DevToolsSession> owners, DevToolsSession session,
        List<DevToolsTarget> taken)
    {
        // Matches are collected in a first pass and removed in a second, so the map is not changed
        // while it is being enumerated.
        foreach (var kv in owners)
        {
            if (kv.Value == session)
            {
                taken.Add(kv.Key);
            }
        }
        foreach (var target in taken)
        {
            owners.Remove(target);
        }
    }

    internal void ForgetTarget(DevToolsTarget target)
    {
        // No overlay reset is posted, and a later disable of the former owner does nothing for
        // this target.
        lock (_gate)
        {
            _highlightOwner.Remove(target);
            _modeOwner.Remove(target);
            _showOptions.Remove(target);
        }
    }

    internal void OnNodePicked(DevToolsTarget target, long nodeId)
    {
        // The event is posted to the target's UI thread and tagged with target.Id.
        target.RunOnUIThread(() => Emit("nodePicked", new JsonObject { ["nodeId"] = nodeId }, target.Id));
    }

    internal void OnInspectModeCanceled(DevToolsTarget target)
    {
        target.RunOnUIThread(() =>
        {
            // The owner is cleared before the event goes out, so a later disable of that session
            // no longer posts SetInspectMode(None) for this target.
            lock (_gate)
            {
                _modeOwner.Remove(target);
            }
            Emit("inspectModeCanceled", null, target.Id);
        });
    }
}
