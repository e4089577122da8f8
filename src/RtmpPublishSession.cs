/*
 * Publishes a stream of FLV tags over RTMP. StartAsync opens the connection, runs connect,
 * createStream and publish as request/response exchanges, each with its own deadline, then sends
 * metadata and starts a background sender thread and a once-a-second stall check. A read loop on
 * the thread pool matches _result and _error replies to pending calls by transaction id, takes the
 * first onStatus as the publish answer, and reports later failures. Producers call Enqueue, and
 * the sender thread drains the shared queue under the gate lock, woken by Monitor pulses. Fail
 * raises Failed at most once and stays silent after Dispose has cancelled; StopAsync drains the
 * queue, sends deleteStream and disposes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;

namespace WeldeRix;

internal sealed class RtmpPublishSession : IDisposable
{
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Separate chunk stream ids for commands, audio, metadata and video, so each message kind
    /// travels on its own chunk stream.
    /// </summary>
    private const int CommandChunkStream = 3;
    private const int AudioChunkStream = 4;
    private const int DataChunkStream = 5;
    private const int VideoChunkStream = 6;

    private readonly RtmpConnection connection;
    private readonly CancellationTokenSource cancel = new();
    private readonly object gate = new();
    /// <summary>
    /// Pending calls keyed by transaction id and guarded by gate; the read loop removes an entry
    /// when its reply arrives, and Dispose cancels and clears whatever is left.
    /// </summary>
    private readonly Dictionary<double, TaskCompletionSource<List<object?>>> calls = [];
    private readonly LinkedList<FlvTag> queue = new();
    /// <summary>
    /// Created by PublishAsync before it sends publish; while it is incomplete, the read loop
    /// treats the next onStatus as the answer to publish.
    /// </summary>
    private TaskCompletionSource<string>? publishStatus;
    private Thread? sender;
    private Timer? watchdog;
    private double nextTransaction = 1;
    private uint streamId;
    private long queuedBytes;
    /// <summary>
    /// Timestamps of the newest enqueued tag and the last sent tag, both written under gate;
    /// Backlog is their difference.
    /// </summary>
    private uint newestTimestamp;
    private uint lastSentTimestamp;
    /// <summary>
    /// Starts at 0 and is set to 1 by the first Fail through Interlocked.Exchange, so only one
    /// reason is ever reported.
    /// </summary>
    private int failed;
    /// <summary>
    /// Stopwatch ticks of the last completed send. It starts at construction, so the watchdog has a
    /// reference point before the first tag goes out.
    /// </summary>
    private long lastProgress = Stopwatch.GetTimestamp();

    public event Action<string>? Failed;

    private RtmpPublishSession(RtmpConnection connection) => this.connection = connection;

    /// <summary>Bytes written to the network.</summary>
    public long BytesSent => connection.BytesSent;

    public long QueuedBytes => Interlocked.Read(ref queuedBytes);

    public TimeSpan Backlog
    {
        get
        {
            // Example: newest 12000 and last sent 9500 with tags still queued gives 2.5 s. An
            // empty queue reports zero. The long cast stops uint subtraction from wrapping, and
            // Math.Max clamps to zero when the last sent timestamp is ahead.
            lock (gate)
                return queue.Count == 0
                    ? TimeSpan.Zero
                    : TimeSpan.FromMilliseconds(Math.Max(0, (long)newestTimestamp - lastSentTimestamp));
        }
    }

    /// <summary>Connects, handshakes, negotiates and starts publishing. Throws when the ingest refuses.</summary>
    public static async Task<RtmpPublishSession> StartAsync(string server, string streamKey,
        StreamMetadata metadata, CancellationToken cancel)
    {
        // The URL path, trimmed of slashes, becomes the app name; the server string without its
        // trailing slash is sent as tcUrl.
        var url = new Uri(server);
        var watch = Stopwatch.StartNew();
        RtmpConnection conn;
        using (var timeout = Timeout(cancel))
            conn = await RtmpConnection.OpenAsync(url, timeout.Token);
        Log.Info($"RTMP: {url.Scheme}://{url.Authority} connected in {watch.ElapsedMilliseconds} ms");
        var session = new RtmpPublishSession(conn);
        try
        {
            // The read loop has to be running before the first CallAsync, because only the read
            // loop completes pending calls. Any error it hits ends in Fail.
            _ = Task.Run(session.ReadLoopAsync);

            var connectBody = new Dictionary<string, object?>
            {
                ["app"] = url.AbsolutePath.Trim('/'),
                ["type"] = "nonprivate",
                ["flashVer"] = "FMLE/3.0 (compatible; WeldeRix)",
                ["tcUrl"] = server.TrimEnd('/'),
            };
            // Only HEVC adds fourCcList to the connect object, listing hvc1.
            if (metadata.Codec == VideoCodec.Hevc)
                connectBody["fourCcList"] = new List<object?> { "hvc1" };

            using (var timeout = Timeout(cancel))
                await session.CallAsync("connect", connectBody, timeout.Token);
            List<object?> created;
            using (var timeout = Timeout(cancel))
                created = await session.CallAsync("createStream", null, timeout.Token);
            // The stream id is taken from index 3 of the createStream reply (name, transaction id,
            // then two values) and falls back to 1 when that entry is missing or not a number.
            session.streamId = created.Count > 3 && created[3] is double id ? (uint)id : 1;

            using (var timeout = Timeout(cancel))
                await session.PublishAsync(streamKey, timeout.Token);
            Log.Info($"RTMP: publishing after {watch.ElapsedMilliseconds} ms");

            // Metadata goes out before the sender thread starts, so it precedes every audio and
            // video tag on the connection.
            session.SendMetadata(metadata);
            session.StartSending();
            return session;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            session.Dispose();
            throw new TimeoutException("The ingest didn't answer in time");
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>Each exchange gets its own deadline so one slow answer can't stretch the whole handshake.</summary>
    private static CancellationTokenSource Timeout(CancellationToken cancel)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        source.CancelAfter(RequestTimeout);
        return source;
    }

    /// <summary>
    /// The call is registered under a fresh transaction id, counting up from 1, before the command
    /// is sent, so even an immediate reply finds it. It resolves with the whole decoded reply on
    /// _result, faults with RtmpRejectedException on _error, and is cancelled by the token or by
    /// Dispose.
    /// </summary>
    private async Task<List<object?>> CallAsync(string name, object? command, CancellationToken token)
    {
        // Continuations run asynchronously so the code awaiting the call doesn't run on the read
        // loop that completes it.
        var call = new TaskCompletionSource<List<object?>>(TaskCreationOptions.RunContinuationsAsynchronously);
        double id;
        lock (gate)
        {
            id = nextTransaction++;
            calls[id] = call;
        }
        connection.Send(CommandChunkStream, 20, 0, 0, Amf0.Encode(name, id, command));
        using var registration = token.Register(() => call.TrySetCanceled(token));
        return await call.Task;
    }

    /// <summary>
    /// publish uses transaction 0 and is answered by onStatus rather than _result, so it waits on
    /// publishStatus instead of an entry in calls. Any code other than NetStream.Publish.Start
    /// throws, including the rejection the read loop injects when the connection drops.
    /// </summary>
    private async Task PublishAsync(string streamKey, CancellationToken token)
    {
        publishStatus = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.Send(CommandChunkStream, 20, 0, streamId,
            Amf0.Encode("publish", 0.0, null, streamKey, "live"));
        using var registration = token.Register(() => publishStatus.TrySetCanceled(token));
        var status = await publishStatus.Task;
        if (status != "NetStream.Publish.Start")
            throw new RtmpRejectedException(status);
    }

    private void SendMetadata(StreamMetadata metadata)
    {
        var values = new Amf0.EcmaArray
        {
            ["duration"] = 0.0,
            ["width"] = (double)metadata.Width,
            ["height"] = (double)metadata.Height,
            ["videodatarate"] = (double)metadata.VideoKbps,
            ["framerate"] = (double)metadata.FrameRate,
            ["videocodecid"] = metadata.Codec == VideoCodec.Hevc ? Flv.HevcCodecId : 7.0,
            ["audiodatarate"] = (double)metadata.AudioKbps,
            ["audiosamplerate"] = (double)metadata.SampleRate,
            ["audiosamplesize"] = 16.0,
            ["stereo"] = metadata.Channels == 2,
            ["audiocodecid"] = 10.0,
            ["encoder"] = "WeldeRix for Windows " + AppInfo.Version,
            ["filesize"] = 0.0
        };
        connection.Send(DataChunkStream, 18, 0, streamId,
            Amf0.Encode("@setDataFrame", "onMetaData", values));
    }

    /// <summary>
    /// Only type 20 messages are decoded, and they need a string name plus at least one more value.
    /// Before PublishAsync runs, publishStatus is null, so an onStatus only goes through the
    /// failure check. Replies whose transaction id isn't pending are ignored.
    /// </summary>
    private async Task ReadLoopAsync()
    {
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                var message = await connection.ReadAsync(cancel.Token);
                if (message.Type != 20) continue; // anything else is bookkeeping the server may send
                var values = Amf0.Decode(message.Payload);
                if (values.Count < 2 || values[0] is not string name) continue;

                switch (name)
                {
                    case "_result" or "_error":
                        TaskCompletionSource<List<object?>>? call = null;
                        lock (gate)
                        {
                            // Lookup and removal happen under gate because CallAsync adds entries
                            // and Dispose clears them from other threads.
                            if (values[1] is double id && calls.Remove(id, out var pending)) call = pending;
                        }
                        if (name == "_result") call?.TrySetResult(values);
                        else call?.TrySetException(new RtmpRejectedException(StatusCode(values) ?? "_error"));
                        break;
                    case "onStatus":
                        var code = StatusCode(values) ?? "";
                        Log.Info("RTMP: " + code);
                        // Only the first onStatus after publish answers it. Later codes containing
                        // Failed, Rejected or UnpublishNotify end the session, and any other code
                        // is only logged.
                        if (publishStatus is { Task.IsCompleted: false }) publishStatus.TrySetResult(code);
                        else if (code.Contains("Failed") || code.Contains("Rejected") || code.Contains("UnpublishNotify"))
                            Fail(code);
                        break;
                    case "close":
                        Fail("The ingest closed the stream");
                        break;
                }
            }
        }
        catch (Exception ex) when (!cancel.IsCancellationRequested)
        {
            // Resolving a pending publish with a rejection lets PublishAsync throw at once instead
            // of waiting for its timeout.
            publishStatus?.TrySetResult("NetStream.Publish.Rejected (connection closed)");
            Fail("Connection lost: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips the name and transaction id and returns the first string "code" found in a later
    /// object, or null. Example: onStatus, 0, null, {code: "NetStream.Publish.Start"} yields
    /// NetStream.Publish.Start.
    /// </summary>
    private static string? StatusCode(List<object?> values) =>
        values.Skip(2).OfType<Dictionary<string, object?>>()
            .Select(info => info.GetValueOrDefault("code") as string).FirstOrDefault(code => code is not null);

    private void StartSending()
    {
        // A background thread doesn't keep the process alive. The watchdog first fires after one
        // second and then every second.
        sender = new Thread(SendLoop) { IsBackground = true, Name = "RTMP sender", Priority = ThreadPriority.AboveNormal };
        sender.Start();
        watchdog = new Timer(_ => CheckStall(), null, 1000, 1000);
    }

    /// <summary>
    /// Callable from any thread. PulseAll wakes the sender waiting on gate. The byte count is
    /// updated after the lock is released, so QueuedBytes can briefly lag the queue.
    /// </summary>
    public void Enqueue(FlvTag tag)
    {
        lock (gate)
        {
            queue.AddLast(tag);
            newestTimestamp = tag.Timestamp;
            Monitor.PulseAll(gate);
        }
        Interlocked.Add(ref queuedBytes, tag.Data.Length);
    }

    /// <summary>The link fell behind: discard queued video up to the next keyframe so playback
    /// stays coherent instead of inheriting frames that are seconds late. Audio and the
    /// configuration tags are never dropped.</summary>
    public int DropVideoToNextKeyframe()
    {
        lock (gate)
        {
            // The keyframe kept is the newest queued one, found by walking back from the tail.
            // Example: A, V key, V, A, V, V key, A drops three video tags and leaves A, A, V key,
            // A. If no keyframe is queued, nothing is dropped.
            LinkedListNode<FlvTag>? keyframe = queue.Last;
            while (keyframe != null && !(keyframe.Value.IsVideo && keyframe.Value.IsKeyframe))
                keyframe = keyframe.Previous;
            if (keyframe == null) return 0;
            int dropped = 0;
            for (var node = queue.First; node != null && node != keyframe; )
            {
                // The next node is read before Remove detaches the current one.
                var next = node.Next;
                if (node.Value.IsVideo && !node.Value.IsSequenceHeader)
                {
                    Interlocked.Add(ref queuedBytes, -node.Value.Data.Length);
                    queue.Remove(node);
                    dropped++;
                }
                node = next;
            }
            return dropped;
        }
    }

    private void SendLoop()
    {
        try
        {
            while (true)
            {
                FlvTag tag;
                lock (gate)
                {
                    // The 500 ms wait lets the loop notice cancellation even without a pulse. Once
                    // cancelled, any tags still queued are left unsent.
                    while (queue.Count == 0 && !cancel.IsCancellationRequested)
                        Monitor.Wait(gate, 500);
                    if (cancel.IsCancellationRequested) return;
                    tag = queue.First!.Value;
                    queue.RemoveFirst();
                }
                // The send runs outside the lock, so a slow network write blocks neither Enqueue
                // nor Backlog. Video uses the video chunk stream, and every other tag uses the
                // audio one.
                connection.Send(tag.IsVideo ? VideoChunkStream : AudioChunkStream,
                    tag.Type, tag.Timestamp, streamId, tag.Data);
                Interlocked.Add(ref queuedBytes, -tag.Data.Length);
                // Progress is stamped only after a send returns, so a write blocked on a full
                // socket counts as idle time for CheckStall.
                Interlocked.Exchange(ref lastProgress, Stopwatch.GetTimestamp());
                lock (gate) lastSentTimestamp = tag.Timestamp;
            }
        }
        catch (Exception ex)
        {
            // Caught whether or not the session is shutting down, since nothing above this thread
            // catches; Fail stays quiet once it is.
            Fail("Upload failed: " + ex.Message);
        }
    }

    private void CheckStall()
    {
        // With nothing queued, no progress is expected, so idleness isn't measured. Example: data
        // is queued and the last send finished 6 s ago, so Fail reports 6 s without progress.
        // Later ticks are absorbed by Fail's once-only check.
        if (QueuedBytes == 0) return;
        var idle = Stopwatch.GetElapsedTime(Interlocked.Read(ref lastProgress));
        if (idle > StallTimeout)
            Fail($"Upload stalled ({idle.TotalSeconds:0} s without progress)");
    }

    private void Fail(string reason)
    {
        // The flag is set even when the session is cancelled, so errors raised by teardown in the
        // read and send loops are never reported.
        if (Interlocked.Exchange(ref failed, 1) == 1 || cancel.IsCancellationRequested) return;
        Log.Warn("RTMP: " + reason);
        // Runs on whichever thread detected the failure: the read loop, the sender thread or the
        // timer callback.
        Failed?.Invoke(reason);
    }

    /// <summary>Sends whatever is still queued, announces the end and tears the connection down
    /// well inside the budget.</summary>
    public async Task StopAsync(TimeSpan drain)
    {
        var draining = Stopwatch.StartNew();
        // Polls every 50 ms until the queue is empty, the budget is spent or the session has
        // failed. Example: with a 2 s budget and a link that never drains, it moves on after about
        // 2 s.
        while (QueuedBytes > 0 && draining.Elapsed < drain && failed == 0)
            await Task.Delay(50);
        try
        {
            if (failed == 0)
                connection.Send(CommandChunkStream, 20, 0, 0,
                    Amf0.Encode("deleteStream", 0.0, null, (double)streamId));
        }
        catch (Exception)
        {
            // the connection may already be gone
        }
        Dispose();
    }

    public void Dispose()
    {
        // Cancelling first silences Fail and stops both loops. The pulse wakes the sender so it
        // returns, disposing the connection ends a pending read, and cancelling the leftover calls
        // keeps their awaiters from hanging.
        if (cancel.IsCancellationRequested) return;
        cancel.Cancel();
        watchdog?.Dispose();
        lock (gate) Monitor.PulseAll(gate);
        connection.Dispose();
        lock (gate)
        {
            foreach (var pending in calls.Values) pending.TrySetCanceled();
            calls.Clear();
        }
    }
}

/// <summary>The server answered the publish attempt with a rejection.</summary>
internal sealed class RtmpRejectedException : Exception
{
    /// <summary>
    /// Code keeps the raw status string, or "_error" when the reply had none.
    /// </summary>
    public RtmpRejectedException(string code) : base("The ingest refused the stream: " + code) => Code = code;

    public string Code { get; }
}
