/*
 * Holds the application metadata reported to clients. Its defaults come from the running
 * assembly's version, the runtime description, a detected OS name and whether dynamic code is
 * supported, and embedders can overwrite any settable property. ToJson flattens it into one JSON
 * object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// Metadata about the application behind a target, reported to clients. Populated by the
/// agent embedder; the defaults describe the framework itself.
/// </summary>
public sealed class DevToolsAppInfo
{
    public string Name { get; set; } = "JalleDor App";

    /// <summary>
    /// Falls back to "0.0.0" when the assembly carries no version.
    /// </summary>
    public string FrameworkVersion { get; set; } =
        typeof(DevToolsAppInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    public string Runtime { get; set; } = RuntimeInformation.FrameworkDescription;

    public string Platform { get; set; } = DetectPlatform();

    public string RenderBackend { get; set; } = "unknown";

    public List<string> Capabilities { get; } = [];

    public bool HotReload { get; set; }

    public bool RenderThread { get; set; }

    /// <summary>
    /// True when the runtime cannot generate dynamic code, as under ahead-of-time compilation.
    /// </summary>
    public bool Aot { get; set; } = !RuntimeFeature.IsDynamicCodeSupported;

    private static string DetectPlatform()
    {
        // Browser and mobile checks run before the generic desktop ones; any OS that none of them
        // matches is reported as "unknown".
        if (OperatingSystem.IsBrowser()) return "browser";
        if (OperatingSystem.IsAndroid()) return "android";
        if (OperatingSystem.IsIOS()) return "ios";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macos";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "linux";
        return "unknown";
    }

    public JsonObject ToJson()
    {
        // Capabilities are copied into a fresh array on each call, so later edits to the list do
        // not change an object already returned.
        var caps = new JsonArray();
        foreach (var c in Capabilities) caps.Add(c);
        // The three boolean flags go under a nested "features" object rather than beside the
        // top-level strings.
        return new()
        {
            ["name"] = Name,
            ["frameworkVersion"] = FrameworkVersion,
            ["runtime"] = Runtime,
            ["platform"] = Platform,
            ["renderBackend"] = RenderBackend,
            ["capabilities"] = caps,
            ["features"] = new JsonObject
            {
                ["hotReload"] = HotReload,
                ["renderThread"] = RenderThread,
                ["aot"] = Aot,
            },
        };
    }
}
