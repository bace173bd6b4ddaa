/*
 * Decides whether hot reload features run: an explicit AppContext switch wins, and only when that
 * switch is absent are two environment variables consulted.
 */
using System;

namespace JalleDor.UI.HotReload
{
    /// <summary>
    /// Hot Reload 的统一运行时开关。
    /// </summary>
    public static class HotReloadFeature
    {
        /// <summary>MSBuild 功能开关名称；库中的实际读取路径由 ILLink 确定性裁剪。</summary>
        public const string SwitchName = "JalleDor.UI.HotReload.Enabled";

        /// <summary>控制台 / 启动器使用的显式环境变量名称。</summary>
        public const string EnvironmentVariableName = "JalleDor_HOTRELOAD";

        /// <summary>.NET Hot Reload 代理是否启用的标准环境变量名称。</summary>
        public const string ModifiableAssembliesVariableName = "DOTNET_MODIFIABLE_ASSEMBLIES";

        /// <summary>
        /// Gets a value indicating whether Hot Reload features should be active.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.FeatureSwitchDefinition(SwitchName)]
        public static bool IsEnabled
        {
            get
            {
                // A switch set to false disables the feature even when the environment variables
                // would enable it. FeatureSwitchDefinition lets trimming treat IsEnabled as a
                // constant when the switch is fixed at build time.
                if (!AppContext.TryGetSwitch(SwitchName, out bool enabled))
                {
                    return IsEnabledFromEnvironment();
                }

                return enabled;
            }
        }

        // AppContext 开关未设置时的回退：通过环境变量临时启用。
        private static bool IsEnabledFromEnvironment()
        {
            // Either source is enough: JalleDor_HOTRELOAD used as a flag, or
            // DOTNET_MODIFIABLE_ASSEMBLIES equal to "debug" in any casing.
            return IsEnvironmentFlagSet(EnvironmentVariableName)
                || string.Equals(
                    Environment.GetEnvironmentVariable(ModifiableAssembliesVariableName),
                    "debug",
                    StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsEnvironmentFlagSet(string name)
        {
            string? value = Environment.GetEnvironmentVariable(name);
            // Any non-empty value other than exactly "0" counts as set, so "1" or "yes" enables
            // the feature, while "0" or an unset variable does not.
            return !string.IsNullOrEmpty(value)
                && !string.Equals(value, "0", StringComparison.Ordinal);
        }
    }
}
