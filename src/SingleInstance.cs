using System.IO.Pipes;
using System.Text.Json;

namespace WeldeRix;

/// <summary>
/// One running copy per user session. The first start holds a named mutex and listens on a named
/// pipe; a later start sends its arguments down the pipe and ends.
/// </summary>
internal static class SingleInstance
{
    private static readonly string Name = $"WeldeRix-{Environment.UserDomainName}-{Environment.UserName}";
    private static Mutex? mutex;
    private static CancellationTokenSource? listening;

    /// <summary>
    /// True when this is the first copy. Otherwise the arguments are handed to the running copy
    /// (a failure to reach it is logged) and the answer is false.
    /// </summary>
    public static bool TryBecomePrimary(string[] args)
    {
        var candidate = new Mutex(true, @"Local\" + Name, out var created);
        if (created)
        {
            mutex = candidate;
            return true;
        }
        candidate.Dispose();
        try
        {
            // The pipe's server must run as this same user.
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Generous, for a first copy that is still starting up.
            pipe.Connect(5000);
            JsonSerializer.Serialize(pipe, args);
        }
        catch (Exception exception)
        {
            Log.Warn("Couldn't reach the running WeldeRix: " + exception.Message);
        }
        return false;
    }

    /// <summary>
    /// Starts taking the arguments of later starts; <paramref name="received"/> runs on a
    /// background thread, once per start.
    /// </summary>
    public static void Listen(Action<string[]> received)
    {
        listening = new CancellationTokenSource();
        var token = listening.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(Name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(token);
                    if (await JsonSerializer.DeserializeAsync<string[]>(server, cancellationToken: token) is { } args) received(args);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception exception)
                {
                    Log.Warn("Couldn't take a later start's arguments: " + exception.Message);
                    // A pipe that can't be created now is tried again a moment later, not in a tight loop.
                    await Task.Delay(1000);
                }
            }
        });
    }

    /// <summary>Gives up being the running copy, so a restart becomes the first copy itself.</summary>
    public static void Release()
    {
        listening?.Cancel();
        listening = null;
        try { mutex?.ReleaseMutex(); }
        catch (ApplicationException) { }
        mutex?.Dispose();
        mutex = null;
    }
}
