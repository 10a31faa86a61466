using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TestBench.Mcp;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // stdout belongs to the MCP protocol, so every log line must go to stderr.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

        // Exposes the tools found in this assembly over stdin and stdout.
        builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithToolsFromAssembly()
            // The SDK shows an exception's message to the client only for an McpException, so a
            // refused argument is passed on as one and the agent reads what to pass instead.
            .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (request, cancellationToken) =>
            {
                try
                {
                    return await next(request, cancellationToken).ConfigureAwait(false);
                }
                catch (ArgumentException exception)
                {
                    throw new McpException(exception.Message, exception);
                }
            }));

        // Runs until the host is stopped.
        await builder.Build().RunAsync().ConfigureAwait(false);
    }
}
