/*
 * Starts the connector as a generic host that can run as a Windows service. ConnectorOptions is
 * bound from the Connector configuration section. The queue, socket, pairing, runtime and adapter
 * singletons are registered for use by the hosted ConnectorWorkerService, and RunAsync keeps the
 * host alive until shutdown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RensaRia.Adapter.Abstractions;
using RensaRia.Connector.Common;
using RensaRia.Connector.US;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "RensaRia US";
        });

        builder.Services.Configure<ConnectorOptions>(builder.Configuration.GetSection("Connector"));
        // Options are validated when this singleton is first resolved, not when the host is built.
        // The runtime factory below receives this validated instance.
        builder.Services.AddSingleton(serviceProvider =>
        {
            var options = serviceProvider.GetRequiredService<IOptions<ConnectorOptions>>().Value;
            UsConnectorHostValidator.Validate(options);
            UsRuntimeFactory.ValidateConfiguration(options);
            return options;
        });

        builder.Services.AddSingleton<ConnectorMessageQueue>();
        builder.Services.AddSingleton<CloudflareSocketClient>();
        builder.Services.AddSingleton<ConnectorPairingClient>();

        builder.Services.AddSingleton<IUsSdkRuntime>(serviceProvider =>
            UsRuntimeFactory.Create(serviceProvider.GetRequiredService<ConnectorOptions>()));
        builder.Services.AddSingleton<ISageRegionAdapter, UsSage50Adapter>();

        builder.Services.AddHostedService<ConnectorWorkerService>();

        await builder.Build().RunAsync();
    }
}
