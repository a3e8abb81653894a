/*
 * Process entry point: Velopack's install/update hook first, then either the headless MCP bridge
 * (--mcp-stdio, no window) or the WPF application.
 */
using Velopack;
using VoxLocal.Services;

namespace VoxLocal;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        if (args.Length >= 1 && args[0] == "--mcp-stdio")
            return McpStdioBridge.RunAsync().GetAwaiter().GetResult();
        return new App().Run();
    }
}
