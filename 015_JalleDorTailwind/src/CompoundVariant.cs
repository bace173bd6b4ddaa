/*
 * Holds one compound variant: a map from variant names to the values it accepts, plus an optional
 * class name.
 */
namespace JalleDor.Tailwind;

/// <summary>
/// 一条复合变体的定义：操作数条件与可选的类名。
/// </summary>
public sealed class CompoundVariant
{
    public CompoundVariant(
        IReadOnlyDictionary<string, string[]> conditions,
        string @class)
    {
        // A null map throws ArgumentNullException; the map reference itself is stored without
        // copying.
        Conditions = conditions ?? throw new ArgumentNullException(nameof(conditions));
        // There is no check here, so a null class name stays null.
        Class = @class;
    }

    /// <summary>操作数变体名称到该复合变体接受的名称列表。</summary>
    public IReadOnlyDictionary<string, string[]> Conditions { get; }

    /// <summary>与该复合变体关联的类名。</summary>
    public string? Class { get; }
}
