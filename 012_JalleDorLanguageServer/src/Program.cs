using JalleDor.LanguageServer.HotReload;
using JalleDor.LanguageServer.Preview;

namespace JalleDor.LanguageServer;

/// <summary>
/// Program entry point for the JalleDor language server.
///
/// Lifecycle:
/// 1. Initialize the stdio JsonRpcTransport.
/// 2. Wire up the language-service core and its custom-method handlers
///    (HotReloadCoordinator, PreviewOrchestrator) on the LanguageServer.
/// 3. Run the server until it completes.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var stdin = Console.OpenStandardInput();
        using var stdout = Console.OpenStandardOutput();
        using var transport = new JsonRpcTransport(stdin, stdout);

        var service = new JalleDorLanguageService();
        // These using declarations come after the transport, so they are disposed first while the
        // transport and streams are still open.
        using var hotReload = new HotReloadCoordinator(service);
        using var preview = new PreviewOrchestrator(service);
        var server = new LanguageServer(transport, service);

        // Register custom-method handlers.
        server.RegisterHandler(hotReload);
        server.RegisterHandler(preview);

        // The server's result becomes the process exit code.
        return await server.RunAsync().ConfigureAwait(false);
    }
}
