/*
 * Buffers command envelopes between several producers and a single consumer in a bounded channel,
 * and keeps a count of queued items.
 */
using System.Threading.Channels;
using RensaRia.Adapter.Abstractions.Generated;

namespace RensaRia.Connector.Common;

public sealed class ConnectorMessageQueue
{
    private readonly Channel<CommandRequestEnvelope> _channel;
    private int _pendingCount;

    public ConnectorMessageQueue(ConnectorOptions options)
    {
        // When the queue is full, EnqueueAsync waits for room instead of dropping; the capacity
        // comes from CommandQueueCapacity and must be at least 1.
        _channel = Channel.CreateBounded<CommandRequestEnvelope>(
            new BoundedChannelOptions(options.CommandQueueCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
    }

    /// <summary>
    /// The counter changes only after each channel operation completes, so it is a snapshot that
    /// can briefly differ from what the channel holds.
    /// </summary>
    public int PendingCount => Volatile.Read(ref _pendingCount);

    public async ValueTask EnqueueAsync(CommandRequestEnvelope command, CancellationToken cancellationToken)
    {
        await _channel.Writer.WriteAsync(command, cancellationToken);
        Interlocked.Increment(ref _pendingCount);
    }

    public async ValueTask<CommandRequestEnvelope> DequeueAsync(CancellationToken cancellationToken)
    {
        var command = await _channel.Reader.ReadAsync(cancellationToken);
        Interlocked.Decrement(ref _pendingCount);
        return command;
    }
}
