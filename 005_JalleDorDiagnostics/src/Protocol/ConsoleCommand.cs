using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>The value a console-command argument coerces to.</summary>
public enum ConsoleParameterType
{
    /// <summary>A JSON string.</summary>
    String,

    /// <summary>A whole-valued JSON number (32-bit signed range).</summary>
    Integer,

    /// <summary>Any JSON number.</summary>
    Number,

    /// <summary>A JSON boolean.</summary>
    Boolean,

    /// <summary>Any JSON value, untouched.</summary>
    Json,
}

/// <summary>
/// One declared argument of a console command. Positional arguments map
/// to declarations in order; a <c>name=value</c> token can bind any
/// declared parameter by name.
/// </summary>
public sealed class ConsoleParameter
{
    /// <summary>
    /// Declares one argument.
    /// </summary>
    public ConsoleParameter(
        string name,
        ConsoleParameterType type,
        bool optional = false,
        string? description = null)
    {
        // Only null is rejected here; unlike ConsoleCommand, an empty parameter name is accepted.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Type = type;
        Optional = optional;
        Description = description;
    }

    /// <summary>The argument's name.</summary>
    public string Name { get; }

    /// <summary>The coercion target.</summary>
    public ConsoleParameterType Type { get; }

    /// <summary>Whether the command may omit it (its handler default applies).</summary>
    public bool Optional { get; }

    /// <summary>Operator-facing description, or null when none was given.</summary>
    public string? Description { get; }

    /// <summary>
    /// Every value other than the four named ones, Json included, is reported as "json".
    /// </summary>
    internal static string TypeName(ConsoleParameterType t) => t switch
    {
        ConsoleParameterType.String => "string",
        ConsoleParameterType.Integer => "integer",
        ConsoleParameterType.Number => "number",
        ConsoleParameterType.Boolean => "boolean",
        _ => "json",
    };
}

/// <summary>
/// One console command registered with the agent. The handler receives
/// the coerced arguments and returns a plain string result.
/// </summary>
public sealed class ConsoleCommand
{
    /// <summary>
    /// Registers a command.
    /// </summary>
    /// <param name="name">The command name.</param>
    /// <param name="description">Operator-facing description.</param>
    /// <param name="parameters">Declared arguments, positional in order.</param>
    /// <param name="handler">
    /// Receives the coerced arguments and returns the result string.
    /// </param>
    public ConsoleCommand(
        string name,
        string description,
        IReadOnlyList<ConsoleParameter>? parameters,
        Func<ConsoleArguments, string> handler)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Command name is required.", nameof(name));
        }
        Name = name;
        // A null description becomes empty so ToJson always emits the key. A parameter's null
        // description is instead omitted.
        Description = description ?? string.Empty;
        // A null parameter list means the command takes no arguments.
        Parameters = parameters ?? Array.Empty<ConsoleParameter>();
        Handler = handler ?? throw new ArgumentNullException(nameof(handler));

        // Names are compared ordinally, so "Count" and "count" are distinct. A repeated name fails
        // at construction, so name=value binding can never be ambiguous.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ConsoleParameter p in Parameters)
        {
            if (!seen.Add(p.Name))
            {
                throw new ArgumentException(
                    $"Duplicate parameter '{p.Name}'.", nameof(parameters));
            }
        }
    }

    /// <summary>The command name.</summary>
    public string Name { get; }

    /// <summary>Operator-facing description (empty when none was given).</summary>
    public string Description { get; }

    /// <summary>Declared arguments.</summary>
    public IReadOnlyList<ConsoleParameter> Parameters { get; }

    /// <summary>The handler delegate.</summary>
    public Func<ConsoleArguments, string> Handler { get; }

    internal JsonObject ToJson()
    {
        var parameters = new JsonArray();
        foreach (ConsoleParameter p in Parameters)
        {
            var jp = new JsonObject
            {
                ["name"] = p.Name,
                ["type"] = ConsoleParameter.TypeName(p.Type),
                ["optional"] = p.Optional,
            };
            if (p.Description is not null)
            {
                jp["description"] = p.Description;
            }
            parameters.Add(jp);
        }

        return new JsonObject
        {
            ["name"] = Name,
            ["description"] = Description,
            ["parameters"] = parameters,
        };
    }
}

/// <summary>
/// Coerced arguments of a console command. A declared parameter the
/// caller did not supply is absent, and <c>GetX</c> without a fallback
/// throws an argument exception; handlers resolve omissions from their
/// own state.
/// </summary>
public sealed class ConsoleArguments
{
    /// <summary>
    /// Keyed by parameter name. A missing key means the argument was not supplied, and the getters
    /// then fall back or throw.
    /// </summary>
    private readonly Dictionary<string, JsonValue> _values;

    internal ConsoleArguments(
        ConsoleCommand command,
        Dictionary<string, JsonValue> values)
    {
        Command = command;
        // Held by reference, so later changes to the caller's dictionary show through these
        // getters.
        _values = values;
    }

    /// <summary>The command being executed.</summary>
    public ConsoleCommand Command { get; }

    /// <summary>True when the parameter was supplied.</summary>
    public bool Has(string name) => _values.ContainsKey(name);

    /// <summary>String value, or the fallback when omitted.</summary>
    public string GetString(string name, string? fallback = null) =>
        _values.TryGetValue(name, out JsonValue? v)
            ? v.GetString()
            : fallback ?? throw Missing(name);

    /// <summary>Whole-valued number, or the fallback when omitted.</summary>
    public long GetInt64(string name, long? fallback = null) =>
        _values.TryGetValue(name, out JsonValue? v)
            ? v.GetInt64()
            : fallback ?? throw Missing(name);

    /// <summary>Number, or the fallback when omitted.</summary>
    public double GetDouble(string name, double? fallback = null) =>
        _values.TryGetValue(name, out JsonValue? v)
            ? v.GetDouble()
            : fallback ?? throw Missing(name);

    /// <summary>Boolean, or the fallback when omitted.</summary>
    public bool GetBoolean(string name, bool? fallback = null) =>
        _values.TryGetValue(name, out JsonValue? v)
            ? v.GetBoolean()
            : fallback ?? throw Missing(name);

    /// <summary>The raw JSON value, or null when omitted.</summary>
    public JsonValue? GetJson(string name) =>
        _values.TryGetValue(name, out JsonValue? v) ? v : null;

    /// <summary>
    /// Thrown only when an argument is omitted and no fallback was passed. GetJson never throws for
    /// an omitted argument and returns null instead.
    /// </summary>
    private static ArgumentException Missing(string name) =>
        new($"Argument '{name}' was not provided.", nameof(name));
}
