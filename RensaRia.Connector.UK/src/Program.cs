/*
 * Runs the UK connector as a Windows service. It binds the "Connector" configuration section to
 * ConnectorOptions and registers the queue, socket, pairing, SDO connection and Sage adapter
 * services as singletons. ConnectorWorkerService runs as the hosted background worker.
 */
using Microsoft.Extensions.Options;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.UK;

internal class Program
{
    static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "RensaRia UK");
        builder.Services.Configure<ConnectorOptions>(builder.Configuration.GetSection("Connector"));
        // Registers the bound options value itself, so services such as SdoConnectionManager can
        // take ConnectorOptions directly instead of IOptions.
        builder.Services.AddSingleton<ConnectorOptions>(serviceProvider => serviceProvider.GetRequiredService<IOptions<ConnectorOptions>>().Value);
        builder.Services.AddSingleton<ConnectorMessageQueue>();
        builder.Services.AddSingleton<CloudflareSocketClient>();
        builder.Services.AddSingleton<ConnectorPairingClient>();
        builder.Services.AddSingleton<ISdoConnectionManager, SdoConnectionManager>();
        builder.Services.AddSingleton<Adapter.Abstractions.ISageRegionAdapter, UkSage50Adapter>();

        builder.Services.AddHostedService<ConnectorWorkerService>();

        await builder.Build().RunAsync();
    }
}
