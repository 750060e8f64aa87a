using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Daq.Library.Communication;

/// <summary>
/// Base communication layer for DAQ devices in the pipeline.
/// </summary>
public abstract class BaseConnector
{
    private bool isOpen;
    private readonly ConcurrentQueue<DaqPacket> receiveQueue;
    private readonly ConcurrentQueue<DaqPacket> sendQueue;
    private CancellationTokenSource? connectorCancellation;
    private Task? receiveTask;
    private Task? sendTask;
    public BaseConnector()
    {
        isOpen = false;
        receiveQueue = new ConcurrentQueue<DaqPacket>();
        sendQueue = new ConcurrentQueue<DaqPacket>();
    }

    /// <summary>
    /// Last error captured by this connector.
    /// </summary>
    public string? LastErrorMessage { get; protected set; }

    /// <summary>
    /// Whether this connector is currently active.
    /// </summary>
    public bool IsOpen()
    {
        return isOpen;
    }

    /// <summary>
    /// Open the connector synchronously.
    /// </summary>
    public virtual bool Open()
    {
        // Calling Open again while open starts no second pair of workers.
        if (isOpen)
        {
            LastErrorMessage = null;
            return true;
        }

        LastErrorMessage = null;
        isOpen = true;
        connectorCancellation = new CancellationTokenSource();
        var cancellationToken = connectorCancellation.Token;
        // Each worker gets the token of this open cycle, so Close stops exactly these tasks.
        receiveTask = Task.Run(() => ReceiveTickAsync(cancellationToken), cancellationToken);
        sendTask = Task.Run(() => SendTickAsync(cancellationToken), cancellationToken);
        return isOpen;
    }

    /// <summary>
    /// Open the connector asynchronously.
    /// </summary>
    public virtual Task<bool> OpenAsync()
    {
        return Task.FromResult(Open());
    }

    /// <summary>
    /// Close the connector synchronously.
    /// </summary>
    [Obsolete("Use CloseAsync() instead.")]
    public virtual void Close()
    {
        // Marked closed before cancelling, then waits for both workers before disposing the token
        // source and emptying the queues.
        isOpen = false;
        connectorCancellation?.Cancel();
        AwaitWorkerCompletion(receiveTask);
        AwaitWorkerCompletion(sendTask);
        connectorCancellation?.Dispose();
        connectorCancellation = null;
        receiveTask = null;
        sendTask = null;
        // Packets still queued at close are dropped, not delivered on the next open.
        DrainQueue(receiveQueue);
        DrainQueue(sendQueue);
    }

    /// <summary>
    /// Close the connector asynchronously.
    /// </summary>
    public virtual Task CloseAsync()
    {
        Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Enqueue a packet for transmission.
    /// </summary>
    public virtual void Send(DaqPacket packet)
    {
        sendQueue.Enqueue(packet);
    }

    /// <summary>
    /// Receive the next available inbound packet.
    /// </summary>
    public virtual DaqPacket? Receive()
    {
        if (GetFromReceiveQueue(out var packet) > 0)
        {
            return packet;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Indicates whether any inbound packets are queued.
    /// </summary>
    public int DataAvailable()
    {
        return receiveQueue.Count;
    }

    protected virtual async Task ReceiveTickAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            DrainQueue(receiveQueue);
            // Base workers just discard queued packets once a second; derived connectors override
            // these loops to do real I/O.
            await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
        }
    }

    protected virtual async Task SendTickAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            DrainQueue(sendQueue);
            await DelayAsync(1000, cancellationToken).ConfigureAwait(false);
        }
    }

    private static void DrainQueue(ConcurrentQueue<DaqPacket> queue)
    {
        while (queue.TryDequeue(out _))
        {
        }
    }

    private static void AwaitWorkerCompletion(Task? task)
    {
        if (task == null)
        {
            return;
        }

        try
        {
            // Blocks the caller until the worker ends; cancellation counts as a normal finish, but
            // any other exception reaches the caller of Close.
            task.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
    }

    protected static async Task DelayAsync(int milliseconds, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation ends the wait early without throwing, so the loops exit through their
            // condition check.
            await Task.Delay(milliseconds, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Add inbound packets to the queue for consumer draining.
    /// </summary>
    protected void AddToReceiveQueue(DaqPacket packet)
    {
        receiveQueue.Enqueue(packet);
    }

    /// <summary>
    /// Retrieve one inbound packet from a provider-backed connector.
    /// </summary>
    /// <returns>
    /// Length of packet when one was available, otherwise 0.
    /// </returns>
    protected int GetFromReceiveQueue(out DaqPacket packet)
    {
        if (receiveQueue.TryDequeue(out var queuedPacket) && queuedPacket != null)
        {
            packet = queuedPacket;
            // The return value is the payload length, so a dequeued packet with empty Data also
            // returns 0 and looks like no packet to Receive.
            return packet.Data.Length;
        }

        packet = null!;
        return 0;
    }

    /// <summary>
    /// Add an outbound packet to the send queue.
    /// </summary>
    protected void AddToSendQueue(DaqPacket packet)
    {
        sendQueue.Enqueue(packet);
    }

    /// <summary>
    /// Dequeue one outbound packet for sending.
    /// </summary>
    /// <returns>
    /// Length of packet when one was available, otherwise 0.
    /// </returns>
    protected int GetFromSendQueue(out DaqPacket packet)
    {
        if (sendQueue.TryDequeue(out var queuedPacket) && queuedPacket != null)
        {
            packet = queuedPacket;
            return packet.Data.Length;
        }

        packet = null!;
        return 0;
    }

}
