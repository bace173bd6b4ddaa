/*
 * Attribute recording a named preview and the settings to render it with; several instances on one
 * method or class give several preview variants.
 */
using System;

namespace JalleDor.UI;

/// <summary>
/// 标记一个预览及其渲染配置(尺寸、主题、缩放、分组)。可用于方法或类,可多次标记以得到多种配置。
/// </summary>
/// <param name="name">预览名,可省略。</param>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class JalleDorPreviewAttribute(string? name = null) : Attribute
{
    public string? Name { get; } = name;

    /// <summary>
    /// Dark, HighContrast and ReducedMotion default to false, and Group is unset.
    /// </summary>
    public int Width { get; set; } = 640;

    public int Height { get; set; } = 420;

    public bool Dark { get; set; }

    public bool HighContrast { get; set; }

    public bool ReducedMotion { get; set; }

    /// <summary>输出图的缩放倍数,默认 1。</summary>
    public double Scale { get; set; } = 1.0;

    /// <summary>预览分组名(如“按钮”“表单”)。</summary>
    public string? Group { get; set; }
}
