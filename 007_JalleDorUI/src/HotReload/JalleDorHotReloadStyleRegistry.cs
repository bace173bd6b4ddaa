/*
 * Collects the types marked with JalleDorHotReloadStylesAttribute, both those passed to Register
 * and those found by scanning loaded assemblies on demand. All state is guarded by s_gate.
 * GetRegisteredTypes first scans assemblies it has not seen before, then returns a copy of the
 * set, so callers can enumerate the result while registrations continue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JalleDor.UI.HotReload
{
    /// <summary>生成器生成的 Hot Reload 样式类型发现中转站。</summary>
    internal static class JalleDorHotReloadStyleRegistry
    {
        private static readonly object s_gate = new();
        /// <summary>
        /// Holds only types that carry JalleDorHotReloadStylesAttribute, because both Register and
        /// the assembly scan filter on it first.
        /// </summary>
        private static readonly HashSet<Type> s_types = new();
        /// <summary>
        /// Records each assembly once it has been scanned, whether or not it held matching types;
        /// assemblies loaded later are picked up by the next GetRegisteredTypes call.
        /// </summary>
        private static readonly HashSet<Assembly> s_scannedAssemblies = new();

        /// <summary>
        /// Null arrays and null elements are ignored, and duplicates collapse in the set.
        /// </summary>
        public static void Register(Type[]? types)
        {
            if (types == null)
            {
                return;
            }

            lock (s_gate)
            {
                foreach (Type type in types)
                {
                    if (type is not null && IsAttributed(type))
                    {
                        s_types.Add(type);
                    }
                }
            }
        }

        public static Type[] GetRegisteredTypes()
        {
            lock (s_gate)
            {
                ScanAssembliesLocked();
                if (s_types.Count == 0)
                {
                    return Array.Empty<Type>();
                }

                var result = new Type[s_types.Count];
                s_types.CopyTo(result);
                return result;
            }
        }

        /// <summary>
        /// Only the attribute applied directly to the type counts; inherit: false ignores any base
        /// classes.
        /// </summary>
        private static bool IsAttributed(Type type)
        {
            return type.IsDefined(typeof(JalleDorHotReloadStylesAttribute), inherit: false);
        }

        // .NET Hot Reload 只用于未裁剪的开发时进程；裁剪/NativeAOT 发布的应用不会接收元数据更新。
        [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
            "Trimming",
            "IL2026",
            Justification = "仅在 .NET Hot Reload 开发进程中扫描已加载程序集的生成样式类型；Release/NativeAOT 下该路径被 FeatureSwitchDefinition 裁剪。")]
        private static void ScanAssembliesLocked()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            Assembly current = typeof(JalleDorHotReloadStyleRegistry).Assembly;
            foreach (Assembly assembly in assemblies)
            {
                // Dynamic assemblies and this library's own assembly are skipped, and Add
                // returning false means the assembly was already scanned.
                if (assembly.IsDynamic || ReferenceEquals(assembly, current) || !s_scannedAssemblies.Add(assembly))
                {
                    continue;
                }

                try
                {
                    foreach (Type type in assembly.GetTypes())
                    {
                        if (type is not null && IsAttributed(type))
                        {
                            s_types.Add(type);
                        }
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the ones that did load are still checked;
                    // failed slots in the Types array are null.
                    if (ex.Types == null)
                    {
                        continue;
                    }

                    foreach (Type? type in ex.Types)
                    {
                        if (type is not null && IsAttributed(type))
                        {
                            s_types.Add(type);
                        }
                    }
                }
                catch (NotSupportedException)
                {
                    // 动态程序集等没有普通类型表；跳过，不影响未裁剪开发路径的正确性。
                }
                catch (Exception)
                {
                    // 发现阶段不能因为任意程序集故障而在 UI 线程中抛出；其它程序集仍应可用。
                }
            }
        }
    }
}
