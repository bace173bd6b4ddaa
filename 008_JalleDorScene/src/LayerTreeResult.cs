/*
 * Holds what a layer-tree build returns: the root node, diagnostics, layer count and estimated
 * texture bytes. It also defines a settable budget of limits and a diagnostic record tying a kind
 * and layer id to a message.
 */
using System.Collections.Generic;

namespace JalleDor.Scene;

public sealed class LayerBudget
{
    /// <summary>
    /// The defaults of int.MaxValue and long.MaxValue mean no limit unless one is set. Both
    /// properties stay settable after construction.
    /// </summary>
    public LayerBudget(int maxLayers = int.MaxValue, long maxTextureBytes = long.MaxValue)
    {
        MaxLayers = maxLayers;
        MaxTextureBytes = maxTextureBytes;
    }

    public int MaxLayers { get; set; }
    public long MaxTextureBytes { get; set; }
}

public sealed class LayerBuildDiagnostic
{
    public LayerBuildDiagnostic(LayerBuildDiagnosticKind kind, LayerId id, string message)
    {
        Kind = kind;
        Id = id;
        Message = message;
    }

    public LayerBuildDiagnosticKind Kind { get; }
    public LayerId Id { get; }
    public string Message { get; }

    /// <summary>
    /// ToString returns only the message, without the kind or id.
    /// </summary>
    public override string ToString() => Message;
}

public sealed class LayerTreeResult
{
    private readonly LayerBuildDiagnostic[] _diagnostics;

    public LayerTreeResult(
        LayerNode root,
        IReadOnlyList<LayerBuildDiagnostic> diagnostics,
        int layerCount,
        long estimatedTextureBytes)
    {
        Root = root;
        LayerCount = layerCount;
        EstimatedTextureBytes = estimatedTextureBytes;
        // Null or empty diagnostics share one empty array, so Diagnostics is never null. Any other
        // list is copied, so later changes to it are not seen here.
        if (diagnostics is null || diagnostics.Count == 0)
        {
            _diagnostics = System.Array.Empty<LayerBuildDiagnostic>();
        }
        else
        {
            _diagnostics = new LayerBuildDiagnostic[diagnostics.Count];
            for (int i = 0; i < diagnostics.Count; i++)
                _diagnostics[i] = diagnostics[i];
        }
    }

    public LayerNode Root { get; }
    public int LayerCount { get; }
    public long EstimatedTextureBytes { get; }
    public IReadOnlyList<LayerBuildDiagnostic> Diagnostics => _diagnostics;
}
