using System;

namespace JalleDor.UI.HotReload
{
    /// <summary>
    /// 标记由 Source Generator 维护的 Hot Reload 样式注册类型。
    /// 它只影响元数据发现，不参与样式解析或布局。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class JalleDorHotReloadStylesAttribute : Attribute
    {
    }
}
