/*
 * Receives .NET hot reload notifications. ClearCache drops parsed SVG documents every time. When
 * HotReloadFeature is enabled, UpdateApplication re-runs the generated style registrations and
 * then has HotReloadManager invalidate every attached root.
 */
using System;
using System.Reflection;

// Registered so the runtime's hot reload (dotnet watch, the IDE) calls ClearCache and
// UpdateApplication after each metadata update.
[assembly: System.Reflection.Metadata.MetadataUpdateHandler(typeof(JalleDor.UI.HotReload.JalleDorMetadataUpdateHandler))]

namespace JalleDor.UI.HotReload
{
    /// <summary>.NET Hot Reload 的内置元数据更新处理器。</summary>
    public static class JalleDorMetadataUpdateHandler
    {
        public static void ClearCache(Type[]? updatedTypes)
        {
            // Hot Reload 会替换样式类型中的 SVG 字符串常量；按原文清空能避免持有旧图像 AST。
            SvgDocumentCache.Clear();
        }

        /// <summary>
        /// Registrations are refreshed before roots are notified, so the invalidation runs after
        /// the new registrations are in place.
        /// </summary>
        public static void UpdateApplication(Type[]? updatedTypes)
        {
            if (!HotReloadFeature.IsEnabled)
            {
                return;
            }

            RefreshGeneratedStyleRegistrations(updatedTypes);
            HotReloadManager.NotifyMetadataUpdated(updatedTypes);
        }

        // 动态元数据更新：重新调用生成器样式类型的注册方法。
        [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
            "Trimming",
            "IL2075",
            Justification = ".NET Hot Reload 只用于未裁剪的开发时进程；裁剪/NativeAOT 发布的应用不会接收元数据更新。")]
        internal static void RefreshGeneratedStyleRegistrations(Type[]? updatedTypes)
        {
            Type[] styleTypes;

            // A null updatedTypes means the changed types are unknown, so every known attributed
            // type is refreshed; otherwise the updated types are recorded and only those are
            // visited, and types without the attribute are skipped below.
            if (updatedTypes == null)
            {
                styleTypes = JalleDorHotReloadStyleRegistry.GetRegisteredTypes();
            }
            else
            {
                JalleDorHotReloadStyleRegistry.Register(updatedTypes);
                styleTypes = updatedTypes;
            }

            foreach (Type type in styleTypes)
            {
                if (!type.IsDefined(typeof(JalleDorHotReloadStylesAttribute), inherit: false))
                {
                    continue;
                }

                MethodInfo? register = null;
                // Takes the first static method, public or not, named Register with no parameters;
                // a type without one is skipped.
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (method.Name == "Register" && method.GetParameters().Length == 0)
                    {
                        register = method;
                        break;
                    }
                }

                if (register != null)
                {
                    try
                    {
                        register.Invoke(null, null);
                    }
                    catch (TargetInvocationException)
                    {
                        // 单个生成类型重新注册失败不应阻止其它类型的元数据更新处理。
                    }
                    catch (MethodAccessException)
                    {
                    }
                }
            }
        }
    }
}
