/*
 * Serves the "Css" protocol methods by fetching a style inspector for each call and turning its
 * results into JSON. A null result from the inspector becomes a node-not-found or invalid-params
 * error. One lock guards two registries. The first records which session owns the forced pseudo
 * states on each target and node; ForcePseudoState fills it, while ClearOverrides,
 * SessionDisabledFor and ForgetTarget empty it. The second collects computed-style invalidations:
 * OnComputedStyleInvalidated queues them on the UI thread without duplicates and in arrival order,
 * and OnFrame drains them, sending each enabled, authorized session only the nodes it tracks.
 */
using System;
using System.Collections.Generic;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The "Css" DevTools domain: inspecting and editing a window's declarative
/// styles, driven by <see cref="DevToolsAgent"/>.
///
/// Style sheets are inspected and edited as whole texts (getStyleSheetText /
/// setStyleSheetText), and the cascade is exposed per rule (getMatchedRules).
/// Each rule that matched a node's element comes with the selector that
/// matched, its specificity, cascade layer, media condition and source.
///
/// Pseudo states listed in <see cref="StyleInspector.ForceablePseudoStates"/>
/// can be forced on a node (forcePseudoState). Forced state belongs to the
/// session that set it. When that session's domain is disabled, its forced
/// nodes are cleared on the target's UI thread. A force request from a
/// session whose domain is disabled fails with domainNotEnabled.
///
/// Fires "styleSheetChanged" whenever a sheet's text is replaced, and
/// "styleSheetAdded"/"styleSheetRemoved" when a sheet appears or goes away.
/// It also fires "computedStyleInvalidated" (once per frame, coalesced) for
/// tree-tracked nodes whose resolved style may differ. That notification goes
/// only to sessions that are authorized and have enabled the domain.
/// </summary>
public sealed class CssDevToolsDomain : DevToolsDomain
{
    /// <summary>
    /// Guards _forced, _invalidated and the contents of every PendingInvalidations reachable from
    /// _invalidated.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Maps target to node id to the session that last forced state there. SessionDisabledFor
    /// compares these sessions by reference, and an empty force request removes the node's entry.
    /// </summary>
    private readonly Dictionary<DevToolsTarget, Dictionary<long, DevToolsSession>> _forced =
        new Dictionary<DevToolsTarget, Dictionary<long, DevToolsSession>>();
    /// <summary>
    /// Holds invalidations gathered since the last frame, per target. OnFrame moves the whole
    /// dictionary's contents out, so each frame starts empty.
    /// </summary>
    private readonly Dictionary<DevToolsTarget, PendingInvalidations> _invalidated =
        new Dictionary<DevToolsTarget, PendingInvalidations>();

    /// <summary>
    /// Set gives constant-time de-duplication and Order keeps first-arrival order for emission.
    /// Both are changed together, so each id appears in both or neither.
    /// </summary>
    private sealed class PendingInvalidations
    {
        public readonly HashSet<long> Set = new HashSet<long>();
        public readonly List<long> Order = new List<long>();
        /// <summary>
        /// Pruning triggers when Set.Count reaches PruneAt; afterwards PruneAt becomes max(1024, 2
        /// × survivors). For example, 700 survivors give 1400 and 300 survivors give 1024.
        /// </summary>
        public int PruneAt = 1024;
    }

    /// <summary>
    /// Registers under the name "Css" with no diagnostic categories.
    /// </summary>
    internal CssDevToolsDomain() : base("Css", Array.Empty<DiagnosticCategory>())
    {
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        InspectionProtocol.Add(methods, "getMatchedRules", GetMatchedRules, cacheable: false);
        InspectionProtocol.Add(methods, "getInlineStyle", GetInlineStyle, cacheable: false);
        InspectionProtocol.Add(methods, "getComputedStyle", GetComputedStyle, cacheable: false);
        InspectionProtocol.Add(methods, "getVariables", GetVariables, cacheable: false);
        InspectionProtocol.Add(methods, "setStyleText", SetStyleText, cacheable: false);
        InspectionProtocol.Add(methods, "addRule", AddRule, cacheable: false);
        InspectionProtocol.Add(methods, "getStyleSheets", GetStyleSheets, cacheable: false);
        InspectionProtocol.Add(methods, "getStyleSheetText", GetStyleSheetText, cacheable: false);
        InspectionProtocol.Add(methods, "setStyleSheetText", SetStyleSheetText, cacheable: false);
        InspectionProtocol.Add(methods, "forcePseudoState", ForcePseudoState, cacheable: false);
        InspectionProtocol.Add(methods, "clearOverrides", ClearOverrides, cacheable: false);
    }

    /// <summary>
    /// Builds inline declarations, directly matched rules, one entry per inherited ancestor level
    /// (with fromNodeId), and per pseudo-element matches, all through the shared
    /// Declarations/Matches/Rule serializers.
    /// </summary>
    private JsonValue GetMatchedRules(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        var matched = inspector.GetMatchedRules(nodeId) ?? throw InspectionProtocol.NodeNotFound(nodeId);
        var inherited = new JsonArray();
        foreach (var level in matched.Inherited)
        {
            inherited.Add(new JsonObject
            {
                ["fromNodeId"] = level.FromNodeId,
                ["matched"] = Matches(level.Matched),
            });
        }

        var pseudoElements = new JsonArray();
        foreach (var pe in matched.PseudoElements)
        {
            pseudoElements.Add(new JsonObject
            {
                ["name"] = pe.Name,
                ["matched"] = Matches(pe.Matched),
            });
        }

        return new JsonObject
        {
            ["inline"] = Declarations(matched.Inline),
            ["matched"] = Matches(matched.Matched),
            ["inherited"] = inherited,
            ["pseudoElements"] = pseudoElements,
        };
    }

    private JsonValue GetInlineStyle(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        var decls = inspector.GetInlineStyle(nodeId) ?? throw InspectionProtocol.NodeNotFound(nodeId);
        return new JsonObject { ["declarations"] = Declarations(decls) };
    }

    /// <summary>
    /// Emits every computed property, adding a "from" object only when at least one provenance
    /// field is set.
    /// </summary>
    private JsonValue GetComputedStyle(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        var computed = inspector.GetComputedStyle(nodeId) ?? throw InspectionProtocol.NodeNotFound(nodeId);
        var properties = new JsonArray();
        foreach (var p in computed)
        {
            var entry = new JsonObject { ["name"] = p.Name, ["value"] = p.Value };
            // For example, FromNodeId 42 with no rule id or origin yields from {nodeId: 42,
            // origin: "initial"}, because a null origin falls back to "initial". A FromNodeId of 0
            // means no source node.
            if (p.FromRuleId != null || p.FromNodeId != 0 || p.FromOrigin != null)
            {
                var from = new JsonObject();
                if (p.FromRuleId != null)
                {
                    from["ruleId"] = p.FromRuleId;
                }

                if (p.FromNodeId != 0)
                {
                    from["nodeId"] = p.FromNodeId;
                }

                from["origin"] = p.FromOrigin is { } origin ? OriginName(origin) : "initial";
                entry["from"] = from;
            }
            properties.Add(entry);
        }

        return new JsonObject { ["properties"] = properties };
    }

    /// <summary>
    /// Reuses the computed style, keeps only custom properties, and reports definedOn as the source
    /// node, or as the requested node when FromNodeId is 0.
    /// </summary>
    private JsonValue GetVariables(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        var computed = inspector.GetComputedStyle(nodeId) ?? throw InspectionProtocol.NodeNotFound(nodeId);
        var declared = new List<ComputedStyleProperty>();
        foreach (var p in computed)
        {
            // The bare name "--" (length 2) is excluded, while "--x" is kept.
            if (p.Name.Length > 2 && p.Name[0] == '-' && p.Name[1] == '-')
            {
                declared.Add(p);
            }
        }

        // Sorting is ordinal, so "--B" comes before "--a" because 'B' (66) sorts below 'a' (97).
        declared.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        var variables = new JsonArray();
        foreach (var p in declared)
        {
            var entry = new JsonObject
            {
                ["name"] = p.Name,
                ["value"] = p.Value,
                ["definedOn"] = p.FromNodeId != 0 ? p.FromNodeId : nodeId,
            };
            if (p.FromRuleId != null)
            {
                entry["ruleId"] = p.FromRuleId;
            }

            variables.Add(entry);
        }

        return new JsonObject { ["variables"] = variables };
    }

    private JsonValue SetStyleText(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        var target = ctx.GetOptionalObject("target")
            ?? throw DevToolsProtocolException.InvalidParams(
                "Missing required parameter 'target'.",
                new JsonObject { ["parameter"] = "target" });
        string text = ctx.GetString("text");
        // Exactly one of nodeId/ruleId identifies the text to
        // replace — both or neither stays an invalid target.
        var nodeIdJson = target["nodeId"];
        var ruleIdJson = target["ruleId"];
        // A JSON null counts as absent, so { nodeId: 5, ruleId: null } is accepted as a node
        // target.
        bool hasNodeId = nodeIdJson is not null && !nodeIdJson.IsNull;
        bool hasRuleId = ruleIdJson is not null && !ruleIdJson.IsNull;
        StyleTextTarget styleTextTarget;
        // A nodeId that is not a JsonNumber, or that fails TryGetInt64, falls through to the
        // invalid-target error, and so does a non-string ruleId.
        if (hasNodeId && !hasRuleId && nodeIdJson is JsonNumber nodeIdValue
            && nodeIdValue.TryGetInt64(out long nodeId))
        {
            styleTextTarget = StyleTextTarget.ForNode(nodeId);
        }
        else if (hasRuleId && !hasNodeId && ruleIdJson is JsonString ruleIdValue)
        {
            styleTextTarget = StyleTextTarget.ForRule(ruleIdValue.Value);
        }
        else
        {
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'target' must be { nodeId: integer } or { ruleId: string }.",
                new JsonObject { ["parameter"] = "target" });
        }

        // A null result means the target was not found. Inline targets report node-not-found,
        // while rule targets get an invalid-params error carrying the rule id.
        var decls = inspector.SetStyleText(styleTextTarget, text);
        if (decls == null)
        {
            if (styleTextTarget.IsInline)
            {
                throw InspectionProtocol.NodeNotFound(styleTextTarget.NodeId);
            }

            throw DevToolsProtocolException.InvalidParams(
                "Rule '" + styleTextTarget.RuleId + "' not found.",
                new JsonObject { ["ruleId"] = styleTextTarget.RuleId });
        }

        return new JsonObject { ["declarations"] = Declarations(decls) };
    }

    /// <summary>
    /// The rule text is optional. A null rule from the inspector is raised as an
    /// InvalidOperationException rather than a protocol error.
    /// </summary>
    private JsonValue AddRule(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        string selector = ctx.GetString("selector");
        string? text = ctx.GetOptionalString("text");
        var rule = inspector.AddRule(selector, text)
            ?? throw new InvalidOperationException("AddRule returned null.");
        return new JsonObject { ["rule"] = Rule(rule) };
    }

    private JsonValue GetStyleSheets(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        var sheets = new JsonArray();
        foreach (var s in inspector.GetStyleSheets())
        {
            sheets.Add(Sheet(s));
        }

        return new JsonObject { ["sheets"] = sheets };
    }

    /// <summary>
    /// Shared by GetStyleSheetText and SetStyleSheetText, so both report an unknown sheet id
    /// identically.
    /// </summary>
    private static DevToolsProtocolException SheetNotFound(string sheetId)
    {
        return DevToolsProtocolException.InvalidParams(
            "Style sheet '" + sheetId + "' not found.",
            new JsonObject { ["sheetId"] = sheetId });
    }

    private JsonValue GetStyleSheetText(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        string sheetId = ctx.GetString("sheetId");
        string text = inspector.GetStyleSheetText(sheetId) ?? throw SheetNotFound(sheetId);
        return new JsonObject { ["text"] = text };
    }

    /// <summary>
    /// The inspector returns the diagnostics produced by the new text, and null for an unknown
    /// sheet. An empty list yields an empty "diagnostics" array.
    /// </summary>
    private JsonValue SetStyleSheetText(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        string sheetId = ctx.GetString("sheetId");
        string text = ctx.GetString("text");
        var diagnostics = inspector.SetStyleSheetText(sheetId, text)
            ?? throw SheetNotFound(sheetId);
        var result = new JsonArray();
        foreach (var d in diagnostics)
        {
            var obj = new JsonObject
            {
                ["severity"] = d.Severity switch
                {
                    StyleDiagnosticSeverity.Error => "error",
                    StyleDiagnosticSeverity.Warning => "warning",
                    _ => "info",
                },
                ["message"] = d.Message,
            };
            if (d.Code != null)
            {
                obj["code"] = d.Code;
            }

            // Line and column are written only when positive, so 0 is treated as unknown and left
            // out.
            if (d.Line > 0)
            {
                obj["line"] = d.Line;
            }

            if (d.Column > 0)
            {
                obj["column"] = d.Column;
            }

            result.Add(obj);
        }

        return new JsonObject { ["diagnostics"] = result };
    }

    /// <summary>
    /// Every requested name is validated before anything changes, so one bad name rejects the whole
    /// request. Duplicates are dropped, and an empty list releases the node's forced state.
    /// </summary>
    private JsonValue ForcePseudoState(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        var target = ctx.Target;
        long nodeId = ctx.GetInt64("nodeId");
        var requested = ctx.GetStringArray("states");
        var filtered = new List<string>(requested.Count);
        foreach (var name in requested)
        {
            if (!IsForceable(name))
            {
                throw DevToolsProtocolException.InvalidParams(
                    "Unknown pseudo state '" + name + "'.",
                    new JsonObject
                    {
                        ["parameter"] = "states",
                        ["allowed"] = InspectionProtocol.StringArray(StyleInspector.ForceablePseudoStates),
                    });
            }

            // For example, ["hover","focus","hover"] becomes ["hover","focus"], keeping
            // first-occurrence order.
            if (!filtered.Contains(name))
            {
                filtered.Add(name);
            }
        }

        // A disabled domain fails here, before anything is forced, with the
        // typed domainNotEnabled error.
        InspectionProtocol.RequireStillEnabled(ctx, this);
        // A false return means an unknown node, and nothing is recorded in _forced.
        if (!inspector.ForcePseudoState(nodeId, filtered))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }

        bool disabledConcurrently;
        lock (_gate)
        {
            // Re-checked under the registry lock, and the force recorded
            // under the same lock SessionDisabledFor sweeps under: either
            // the sweep runs after this and clears what was just set, or
            // this witnesses the disable and records nothing — in neither
            // case is forced state left with nobody to release it.
            disabledConcurrently = !ctx.Session.IsDomainEnabled(this);
            if (!disabledConcurrently)
            {
                if (!_forced.TryGetValue(target, out var nodes))
                {
                    _forced[target] = nodes = new Dictionary<long, DevToolsSession>();
                }

                // An empty request drops the node from the registry, so a later session disable
                // will not reset it again.
                if (filtered.Count == 0)
                {
                    nodes.Remove(nodeId);
                }
                else
                {
                    // The latest session to force a node becomes its owner, replacing any earlier
                    // session.
                    nodes[nodeId] = ctx.Session;
                }
            }
        }

        if (disabledConcurrently)
        {
            // Undo the state just forced, as SessionDisabledFor would have.
            if (filtered.Count > 0)
            {
                // The reset is skipped when the request was already empty, since nothing was
                // forced.
                inspector.ForcePseudoState(nodeId, Array.Empty<string>());
            }

            throw InspectionProtocol.DomainNotEnabled(this);
        }

        return null;
    }

    /// <summary>
    /// A linear scan using string ==, which is ordinal and case-sensitive, so "Hover" does not
    /// match "hover".
    /// </summary>
    private static bool IsForceable(string state)
    {
        foreach (var candidate in StyleInspector.ForceablePseudoStates)
        {
            if (candidate == state)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Without a nodeId the inspector clears overrides for the whole target, and the tracking below
    /// mirrors that scope.
    /// </summary>
    private JsonValue ClearOverrides(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireStyles(ctx);
        long? nodeId = ctx.GetOptionalInt64("nodeId");
        if (!inspector.ClearOverrides(nodeId))
        {
            throw InspectionProtocol.NodeNotFound(nodeId.GetValueOrDefault());
        }

        // Whatever we were tracking is gone.
        lock (_gate)
        {
            // Tracking is updated only after the inspector succeeded. Clearing keeps the target's
            // now-empty map in place.
            if (_forced.TryGetValue(ctx.Target, out var nodes))
            {
                if (nodeId is { } id)
                {
                    nodes.Remove(id);
                }
                else
                {
                    nodes.Clear();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Any origin other than Default or DevTools maps to "author". Sheet and GetComputedStyle use
    /// the same mapping.
    /// </summary>
    internal static string OriginName(StyleOrigin origin)
    {
        return origin switch
        {
            StyleOrigin.Default => "default",
            StyleOrigin.DevTools => "devtools",
            _ => "author",
        };
    }

    /// <summary>
    /// Any status not listed, including the active one, is reported as "active".
    /// </summary>
    private static string StatusName(StyleDeclarationStatus status)
    {
        return status switch
        {
            StyleDeclarationStatus.Overridden => "overridden",
            StyleDeclarationStatus.Invalid => "invalid",
            StyleDeclarationStatus.Unsupported => "unsupported",
            StyleDeclarationStatus.Inactive => "inactive",
            _ => "active",
        };
    }

    /// <summary>
    /// reason and range are written only when present and disabled only when true, so a plain
    /// active declaration carries just name, value, important and status.
    /// </summary>
    private static JsonArray Declarations(IReadOnlyList<StyleDeclarationInfo> decls)
    {
        var array = new JsonArray();
        foreach (var d in decls)
        {
            var obj = new JsonObject
            {
                ["name"] = d.Name,
                ["value"] = d.Value,
                ["important"] = d.Important,
                ["status"] = StatusName(d.Status),
            };
            if (d.Reason != null)
            {
                obj["reason"] = d.Reason;
            }

            if (d.Disabled)
            {
                obj["disabled"] = true;
            }

            if (d.Range is { } range)
            {
                obj["range"] = new JsonObject
                {
                    ["start"] = range.Start,
                    ["end"] = range.End,
                };
            }

            array.Add(obj);
        }

        return array;
    }

    /// <summary>
    /// layer, media and source are optional, while sheetId and declarations are always written.
    /// </summary>
    private static JsonObject Rule(StyleRuleInfo r)
    {
        var obj = new JsonObject
        {
            ["id"] = r.Id,
            ["selectorText"] = r.SelectorText,
            ["origin"] = OriginName(r.Origin),
        };
        if (r.Layer != null)
        {
            obj["layer"] = r.Layer;
        }

        if (r.Media != null)
        {
            obj["media"] = r.Media;
        }

        obj["sheetId"] = r.SheetId;
        if (r.Source is { } source)
        {
            obj["source"] = InspectionProtocol.SourceJson(source);
        }

        obj["declarations"] = Declarations(r.Declarations);
        return obj;
    }

    /// <summary>
    /// Specificity is serialized as [ids, classes, types] in that order, next to the selector that
    /// actually matched.
    /// </summary>
    private static JsonArray Matches(List<StyleRuleMatch> matches)
    {
        var array = new JsonArray();
        foreach (var m in matches)
        {
            array.Add(new JsonObject
            {
                ["rule"] = Rule(m.Rule),
                ["matchedSelector"] = m.MatchedSelector,
                ["specificity"] = new JsonArray
                {
                    m.Specificity.Ids,
                    m.Specificity.Classes,
                    m.Specificity.Types,
                },
            });
        }

        return array;
    }

    /// <summary>
    /// Also used for styleSheetAdded events. disabled and editable are always written, while
    /// sourceUrl and title are written only when non-null.
    /// </summary>
    internal static JsonObject Sheet(StyleSheetInfo s)
    {
        var obj = new JsonObject
        {
            ["sheetId"] = s.Id,
            ["origin"] = OriginName(s.Origin),
        };
        if (s.SourceUrl != null)
        {
            obj["sourceUrl"] = s.SourceUrl;
        }

        if (s.Title != null)
        {
            obj["title"] = s.Title;
        }

        obj["disabled"] = s.Disabled;
        obj["editable"] = s.Editable;
        // Omitted when the sheet has no owner node.
        if (s.OwnerNodeId != 0)
        {
            obj["ownerNodeId"] = s.OwnerNodeId;
        }

        return obj;
    }

    // -------------------------------------------------------------------
    // Forced pseudo states follow session ends.
    // -------------------------------------------------------------------
    internal override void SessionDisabledFor(DevToolsSession session)
    {
        // Works in two phases: ownership entries are removed under the lock, and the inspector
        // resets happen afterwards outside it.
        var cleared = new List<(DevToolsTarget Target, long NodeId)>();
        lock (_gate)
        {
            foreach (var entry in _forced)
            {
                List<long>? mine = null;
                foreach (var node in entry.Value)
                {
                    // Matches by reference, so only entries owned by this exact session object are
                    // released.
                    if (ReferenceEquals(node.Value, session))
                    {
                        (mine ??= new List<long>()).Add(node.Key);
                    }
                }

                // Removal waits until the scan of entry.Value finishes, because modifying a
                // Dictionary while enumerating it makes the enumerator throw.
                if (mine != null)
                {
                    foreach (var nodeId in mine)
                    {
                        entry.Value.Remove(nodeId);
                        cleared.Add((entry.Key, nodeId));
                    }
                }
            }
        }

        // Clear on each target's UI thread through its own inspector, for
        // targets that still belong to this agent.
        var noStates = Array.Empty<string>();
        foreach (var (target, nodeId) in cleared)
        {
            // Targets now attached to a different agent are skipped, and a target whose Styles is
            // null has nothing to reset.
            if (ReferenceEquals(target.Agent, Agent))
            {
                target.RunOnUIThread(() => target.Styles?.ForcePseudoState(nodeId, noStates));
            }
        }
    }

    /// <summary>
    /// Only pending invalidations are dropped here; forced-state ownership is released per session
    /// through SessionDisabledFor.
    /// </summary>
    protected override void OnDisabled()
    {
        // A disabled domain must not leak frame work on later frames.
        lock (_gate)
        {
            _invalidated.Clear();
        }
    }

    /// <summary>
    /// Drops both registries for the target without touching its inspector, so no reset is issued.
    /// </summary>
    internal void ForgetTarget(DevToolsTarget target)
    {
        lock (_gate)
        {
            _forced.Remove(target);
            _invalidated.Remove(target);
        }
    }

    /// <summary>
    /// Each sheet event is posted to the target's UI thread and tagged with the target id.
    /// </summary>
    internal void OnStyleSheetChanged(DevToolsTarget target, string sheetId)
    {
        target.RunOnUIThread(() =>
            Emit("styleSheetChanged", new JsonObject { ["sheetId"] = sheetId }, target.Id));
    }

    internal void OnStyleSheetAdded(DevToolsTarget target, StyleSheetInfo sheet)
    {
        target.RunOnUIThread(() =>
            Emit("styleSheetAdded", new JsonObject { ["sheet"] = Sheet(sheet) }, target.Id));
    }

    internal void OnStyleSheetRemoved(DevToolsTarget target, string sheetId)
    {
        target.RunOnUIThread(() =>
            Emit("styleSheetRemoved", new JsonObject { ["sheetId"] = sheetId }, target.Id));
    }

    internal void OnComputedStyleInvalidated(DevToolsTarget target, long nodeId)
    {
        target.RunOnUIThread(() =>
        {
            // Only tree-tracked nodes matter. Tracking is checked again per
            // session at flush time, since notifications coalesce for a
            // whole frame; the pending set is pruned back to tracked nodes
            // whenever it grows past its watermark.
            var tree = Agent?.Tree;
            // The tracking check runs before taking the lock, and untracked nodes never enter the
            // pending set.
            if (tree == null || !tree.IsTrackedByAny(target, nodeId))
            {
                return;
            }

            lock (_gate)
            {
                if (!_invalidated.TryGetValue(target, out var pending))
                {
                    _invalidated[target] = pending = new PendingInvalidations();
                }

                // A node already pending this frame returns early, which keeps Order free of
                // duplicates.
                if (!pending.Set.Add(nodeId))
                {
                    return;
                }

                pending.Order.Add(nodeId);
                if (pending.Set.Count >= pending.PruneAt)
                {
                    // The && short-circuits, so only untracked ids are removed from Set, and Order
                    // and Set stay in step. For example, 1024 pending with 900 untracked leaves
                    // 124 and PruneAt 1024.
                    pending.Order.RemoveAll(
                        id => !tree.IsTrackedByAny(target, id) && pending.Set.Remove(id));
                    pending.PruneAt = Math.Max(1024, 2 * pending.Set.Count);
                }
            }
        });
    }

    protected override void OnFrame()
    {
        List<KeyValuePair<DevToolsTarget, PendingInvalidations>> batch;
        lock (_gate)
        {
            if (_invalidated.Count == 0)
            {
                return;
            }

            // The pending objects are moved out and the dictionary is cleared. Invalidations
            // arriving during emission create fresh entries and wait for the next frame.
            batch = new List<KeyValuePair<DevToolsTarget, PendingInvalidations>>(_invalidated);
            _invalidated.Clear();
        }

        var agent = Agent;
        if (agent == null)
        {
            // With no agent the drained batch is discarded rather than requeued.
            return;
        }

        foreach (var entry in batch)
        {
            var target = entry.Key;
            foreach (var session in agent.Sessions)
            {
                // Sessions that are unauthorized or have this domain disabled receive nothing from
                // this frame.
                if (!session.IsAuthorized || !session.IsDomainEnabled(this))
                {
                    continue;
                }

                JsonArray? nodeIds = null;
                foreach (long nodeId in entry.Value.Order)
                {
                    // Filtered per session by tracking at flush time. A session with no tracked
                    // ids in the batch gets no event, and the others receive ids in arrival order.
                    if (!agent.Tree.IsTracked(session, target, nodeId))
                    {
                        continue;
                    }

                    (nodeIds ??= new JsonArray()).Add(nodeId);
                }

                if (nodeIds != null)
                {
                    EmitTo(session, "computedStyleInvalidated",
                        new JsonObject { ["nodeIds"] = nodeIds }, target.Id);
                }
            }
        }
    }
}
