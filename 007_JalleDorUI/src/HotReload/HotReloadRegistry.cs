/*
 * Holds per-type patches that replace a component's build function or its scoped and global CSS,
 * plus per-component state slots that survive rebuilds. Patches live in s_patches keyed by
 * component type. Lookups try the exact type first, then its open generic definition, and the
 * volatile s_hasAnyOverrides flag lets lookups return at once when nothing is registered. Slots
 * hang off each component instance in a ConditionalWeakTable, so they disappear along with the
 * component.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace JalleDor.UI.HotReload
{
    /// <summary>
    /// 包装一个跨 Hot Reload 补丁保留的组件状态槽位。
    /// </summary>
    /// <typeparam name="T">槽位类型。</typeparam>
    public sealed class HotReloadBox<T>
    {
        /// <summary>
        /// A public field, so callers read and write the state in place while the box object itself
        /// stays in the slot.
        /// </summary>
        public T Value;

        public HotReloadBox(T value)
        {
            Value = value;
        }
    }

    public static class HotReloadRegistry
    {
        /// <summary>
        /// Set by both Register methods and cleared only by ClearOverrides, or by RemoveOverride
        /// once the map is empty; readers check it without locking.
        /// </summary>
        private static volatile bool s_hasAnyOverrides;
        /// <summary>
        /// Only the two Register methods increment it; RemoveOverride and ClearOverrides leave it
        /// unchanged.
        /// </summary>
        private static long s_patchVersion;

        public static bool HasAnyOverrides { get { return s_hasAnyOverrides; } }
        public static long PatchVersion { get { return System.Threading.Interlocked.Read(ref s_patchVersion); } }

        /// <summary>快路径：未应用任何补丁时直接返回，不查表。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static bool TryGetBuildOverride(JalleDor.UI.Component component, out Func<JalleDor.UI.Component, JalleDor.UI.Node>? buildOverride)
        {
            if (!s_hasAnyOverrides || component is null) { buildOverride = null; return false; }
            Type type = component.GetType();
            // An entry that carries only styles has a null BuildOverride and falls through to the
            // generic definition; for example, an entry for the open type Foo<> answers for a
            // Foo<int> component.
            if (s_patches.TryGetValue(type, out PatchEntry? entry) && entry.BuildOverride is not null) { buildOverride = entry.BuildOverride; return true; }
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                if (s_patches.TryGetValue(definition, out PatchEntry? definitionEntry) && definitionEntry.BuildOverride is not null) { buildOverride = definitionEntry.BuildOverride; return true; }
            }
            buildOverride = null; return false;
        }

        /// <summary>
        /// On first registration, the style fields are set only when overrideStyles is true. On
        /// update the build function is always replaced, and the styles only when overrideStyles is
        /// true. With overrideStyles true and scopedCss null, HasScopedCss becomes true with a null
        /// value, so the scoped CSS is overridden to null rather than left alone.
        /// </summary>
        public static void RegisterBuildOverride(Type componentType,
                                                 Func<JalleDor.UI.Component, JalleDor.UI.Node> buildOverride,
                                                 string? scopedCss = null,
                                                 string? globalCss = null,
                                                 bool overrideStyles = false)
        {
            if (componentType is null) throw new ArgumentNullException(nameof(componentType));
            if (buildOverride is null) throw new ArgumentNullException(nameof(buildOverride));
            s_patches.AddOrUpdate(componentType,
                _ => new PatchEntry { BuildOverride = buildOverride, HasScopedCss = overrideStyles, ScopedCss = scopedCss, HasGlobalCss = overrideStyles, GlobalCss = globalCss },
                (_, existing) => { existing.BuildOverride = buildOverride; if (overrideStyles) { existing.HasScopedCss = true; existing.ScopedCss = scopedCss; existing.HasGlobalCss = true; existing.GlobalCss = globalCss; } return existing; });
            s_hasAnyOverrides = true; System.Threading.Interlocked.Increment(ref s_patchVersion);
        }

        /// <summary>
        /// A null argument leaves that part as it was and a non-null one sets it, so registering
        /// ("a{}", null) and then (null, "b{}") ends with both a scoped and a global override.
        /// </summary>
        public static void RegisterStyleOverride(Type componentType, string? scopedCss, string? globalCss)
        {
            if (componentType is null) throw new ArgumentNullException(nameof(componentType));
            s_patches.AddOrUpdate(componentType,
                _ => new PatchEntry { HasScopedCss = scopedCss is not null, ScopedCss = scopedCss, HasGlobalCss = globalCss is not null, GlobalCss = globalCss },
                (_, existing) => { if (scopedCss is not null) { existing.HasScopedCss = true; existing.ScopedCss = scopedCss; } if (globalCss is not null) { existing.HasGlobalCss = true; existing.GlobalCss = globalCss; } return existing; });
            s_hasAnyOverrides = true; System.Threading.Interlocked.Increment(ref s_patchVersion);
        }

        /// <summary>
        /// Returns true when the matching entry overrides either part, and the other out value may
        /// then be null without being overridden. An exact entry with no style flags falls through
        /// to the generic definition.
        /// </summary>
        public static bool TryGetStyleOverride(Type componentType, out string? scopedCss, out string? globalCss)
        {
            if (s_hasAnyOverrides && componentType is not null)
            {
                if (s_patches.TryGetValue(componentType, out PatchEntry? entry) && (entry.HasScopedCss || entry.HasGlobalCss)) { scopedCss = entry.ScopedCss; globalCss = entry.GlobalCss; return true; }
                if (componentType.IsGenericType && s_patches.TryGetValue(componentType.GetGenericTypeDefinition(), out PatchEntry? definitionEntry) && (definitionEntry.HasScopedCss || definitionEntry.HasGlobalCss)) { scopedCss = definitionEntry.ScopedCss; globalCss = definitionEntry.GlobalCss; return true; }
            }
            scopedCss = null; globalCss = null; return false;
        }

        /// <summary>
        /// Unlike TryGetStyleOverride, this consults the generic definition only when the exact
        /// type has no entry at all, and only parts whose flag is set overwrite the caller's
        /// values: with HasScopedCss true and HasGlobalCss false, scopedCss is replaced and
        /// globalCss is kept.
        /// </summary>
        internal static void ApplyStyleOverrides(Type? componentType, ref string? scopedCss, ref string? globalCss)
        {
            if (!s_hasAnyOverrides || componentType is null) return;
            PatchEntry? entry = null;
            if (!s_patches.TryGetValue(componentType, out entry) && componentType.IsGenericType) s_patches.TryGetValue(componentType.GetGenericTypeDefinition(), out entry);
            if (entry is null) return;
            if (entry.HasScopedCss) scopedCss = entry.ScopedCss;
            if (entry.HasGlobalCss) globalCss = entry.GlobalCss;
        }

        /// <summary>
        /// When the stored value is not a T, for instance because the slot's type changed or the
        /// factory produced null, the factory runs again and its result overwrites the slot.
        /// ConcurrentDictionary.GetOrAdd may call the factory more than once under contention, but
        /// it stores only one result.
        /// </summary>
        public static T GetOrAddSlot<T>(JalleDor.UI.Component component, string slotName, Func<T> factory)
        {
            if (component is null) throw new ArgumentNullException(nameof(component));
            if (string.IsNullOrEmpty(slotName)) throw new ArgumentException("Slot name must not be empty.", nameof(slotName));
            if (factory is null) throw new ArgumentNullException(nameof(factory));

            ConcurrentDictionary<string, object?> slots = s_slots.GetOrCreateValue(component);
            object? value = slots.GetOrAdd(slotName, _ => factory()!);
            if (value is T typed)
            {
                return typed;
            }

            T replacement = factory();
            slots[slotName] = replacement;
            return replacement;
        }

        /// <summary>
        /// Same lookup as GetOrAddSlot, except that the slot holds a HotReloadBox&lt;T&gt;, so
        /// callers share one mutable Value; a box of another type, such as a
        /// HotReloadBox&lt;int&gt; requested as HotReloadBox&lt;long&gt;, is replaced by a new box
        /// built from the factory.
        /// </summary>
        public static HotReloadBox<T> GetOrAddBox<T>(JalleDor.UI.Component component, string slotName, Func<T> factory)
        {
            if (component is null) throw new ArgumentNullException(nameof(component));
            if (string.IsNullOrEmpty(slotName)) throw new ArgumentException("Slot name must not be empty.", nameof(slotName));
            if (factory is null) throw new ArgumentNullException(nameof(factory));

            ConcurrentDictionary<string, object?> slots = s_slots.GetOrCreateValue(component);
            if (slots.GetOrAdd(slotName, _ => new HotReloadBox<T>(factory())) is HotReloadBox<T> box)
            {
                return box;
            }

            var replacement = new HotReloadBox<T>(factory());
            slots[slotName] = replacement;
            return replacement;
        }

        /// <summary>
        /// Clears the fast-path flag once the last patch is gone; a null type returns false.
        /// </summary>
        public static bool RemoveOverride(Type componentType)
        {
            if (componentType is null) return false;
            bool removed = s_patches.TryRemove(componentType, out _);
            if (s_patches.IsEmpty) s_hasAnyOverrides = false;
            return removed;
        }

        public static void ClearOverrides()
        {
            s_patches.Clear();
            s_hasAnyOverrides = false;
        }

        private static readonly ConcurrentDictionary<Type, PatchEntry> s_patches = new();
        private static readonly ConditionalWeakTable<JalleDor.UI.Component, ConcurrentDictionary<string, object?>> s_slots = new();

        /// <summary>
        /// Mutable so that AddOrUpdate's update delegate can change an existing entry in place.
        /// Each Has flag separates "override with this value, possibly null" from "not overridden".
        /// </summary>
        private sealed class PatchEntry
        {
            public Func<JalleDor.UI.Component, JalleDor.UI.Node>? BuildOverride;
            public bool HasScopedCss;
            public string? ScopedCss;
            public bool HasGlobalCss;
            public string? GlobalCss;
        }
    }
}
