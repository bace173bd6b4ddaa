/*
 * Reads the switch once from AppContext at startup, treating an unset switch as enabled.
 */
using System.Diagnostics.CodeAnalysis;

namespace JalleDor.Diagnostics;

public static class DiagnosticsFeature
{
    public const string SwitchName = "JalleDor.Diagnostics.Enabled";

    [FeatureSwitchDefinition(SwitchName)]
    public static bool IsEnabled
    {
        get;
    } = System.AppContext.TryGetSwitch(SwitchName, out bool enabled) ? enabled : true;
}
