/*
 * Lets an application wrap preview content in its outer components and configure the root before a
 * preview renders; an assembly-level attribute names the host type to use.
 */
using System;

namespace JalleDor.UI;

/// <summary>
/// 预览宿主:把预览内容包进应用所需的外围组件,并可在渲染前配置根。
/// </summary>
public abstract class PreviewHost
{
    /// <summary>将预览内容包进宿主的外围组件。</summary>
    public abstract Node Wrap(Node previewContent);

    /// <summary>
    /// 在预览渲染前配置根;默认不做任何事。
    /// </summary>
    public virtual void ConfigureRoot(UIRoot root)
    {
    }
}

/// <summary>
/// 在程序集上声明预览所用的宿主类型。
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class JalleDorPreviewHostAttribute(Type hostType) : Attribute
{
    /// <summary>
    /// A null type is rejected when the attribute is constructed.
    /// </summary>
    public Type HostType { get; } = hostType ?? throw new ArgumentNullException(nameof(hostType));
}
