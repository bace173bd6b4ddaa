/*
 * Binds a text node in one of two ways. Types that read as text get a content function the node
 * re-runs; other types get a single child built from one read of the getter. Textual<T> caches
 * this choice per type in a static field.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace JalleDor.UI;

/// <summary>
/// 生成代码使用的直接文本绑定方法,不供手写调用。
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class DirectBinding
{
    /// <summary>
    /// 把 <paramref name="getter"/> 的值绑定到文本节点:可直接转为文本的类型绑定为内容,
    /// 其余类型作为单个子节点。
    /// </summary>
    public static void Text<T>(Text node, Func<T> getter)
    {
        if (Textual<T>.Value)
        {
            // string / 值类型 / sealed 类型:直接转为文本
            node.BindContent = () => ToText(getter());
            return;
        }

        // Here the getter is read once at bind time, and its result is wrapped by Node.From.
        var children = new NodeList(1);
        children.Add(Node.From(getter()));
        node.Children = children;
    }

    private static string? ToText<T>(T? value)
    {
        if (value == null)
        {
            return null;
        }
        // Strings are returned without formatting.
        if (typeof(T) == typeof(string))
        {
            return (string?)(object)value;
        }
        // IFormattable values use the current culture; a ToString that returns null becomes an
        // empty string.
        return value is IFormattable f
            ? f.ToString(null, CultureInfo.CurrentCulture)
            : value.ToString() ?? "";
    }

    /// <summary>
    /// 按类型判定值能否直接转为文本;每个类型只计算一次。
    /// </summary>
    private static class Textual<T>
    {
        public static readonly bool Value = Compute();

        private static bool Compute()
        {
            var type = typeof(T);
            if (type == typeof(string) || type.IsValueType)
            {
                return true;
            }
            if (type == typeof(object) || typeof(Node).IsAssignableFrom(type) ||
                typeof(NodeList).IsAssignableFrom(type))
            {
                return false; // object、节点或节点列表:作为子节点处理
            }
            // An unsealed class such as a base view model falls through to false and is bound as a
            // child, while a sealed record becomes text.
            return type.IsSealed; // sealed 类型无派生,可直接转为文本
        }
    }
}
