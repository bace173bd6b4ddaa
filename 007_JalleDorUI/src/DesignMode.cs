using System;
using System.Diagnostics.CodeAnalysis;

namespace JalleDor.UI;

/// <summary>
/// 设计态声明,经 <c>AppContext</c> 开关读取。
/// </summary>
public static class DesignMode
{
    /// <summary><c>AppContext</c> 开关名。</summary>
    public const string SwitchName = "JalleDor.UI.DesignMode";

    /// <summary>开关已设置且为 true 时处于设计态;作为特性开关,可供裁剪使用。</summary>
    [FeatureSwitchDefinition(SwitchName)]
    public static bool IsInDesignMode =>
        AppContext.TryGetSwitch(SwitchName, out var im) && im;
}
