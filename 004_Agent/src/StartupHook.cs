/*
 * Startup hook entry that launches the agent when its endpoint variable is set.
 */
using JalleDor.HotReload.Agent;

internal sealed class StartupHook
{
    public static void Initialize() => HotReloadAgentClient.StartFromEnvironment();
}
