using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace BelbeRex.Services;

/// <summary>
/// Ensures only one BelbeRex instance runs at a time in each signed-in session.
/// A second launch forwards its arguments over a named pipe to the running instance.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the session, matching the session suffix on the pipe
    /// name.
    /// </summary>
    const string MutexName = "Local\\BelbeRex_SingleInstance_v1";
    static readonly string PipeName = "BelbeRex_Pipe_v1_" + Process.GetCurrentProcess().SessionId;

    Mutex? _mutex;
    CancellationTokenSource? _listenerCts;

    public event Action<string[]>? MessageReceived;

    /// <summary>Returns true if this is the first instance and we hold the mutex.</summary>
    public bool TryAcquire()
    {
        // The mutex is held in a field for the process lifetime. When createdNew is false, this
        // process does not own it.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        return createdNew;
    }

    /// <summary>Starts a background pipe listener that accepts commands from a second launch.</summary>
    public void StartServer()
    {
        _listenerCts = new CancellationTokenSource();
        Task.Run(() => ListenLoopAsync(_listenerCts.Token));
    }

    async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One server instance at a time. A new one is created each pass after the previous
                // client finishes, so a concurrent sender waits within its connect timeout.
                using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(pipe);
                // Reads until the client closes the pipe, so the whole message is every argument
                // joined by newlines.
                string raw = await reader.ReadToEndAsync(ct);
                // Trim removes a trailing '\r' and blank entries are dropped. An argument
                // containing a newline arrives split in two.
                string[] args = raw
                    .Split('\n')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToArray();
                if (args.Length > 0)
                {
                    // Raised on a thread-pool thread. Handlers must marshal to the UI thread
                    // themselves.
                    MessageReceived?.Invoke(args);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "Pipe server loop");
            }
        }
    }

    /// <summary>Sends args to the already-running instance.</summary>
    public static void SendToRunningInstance(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 2000 ms. On failure the error is logged and the arguments are dropped.
            client.Connect(timeout: 2000);
            using var writer = new StreamWriter(client);
            writer.Write(string.Join("\n", args));
            writer.Flush();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Forward to running instance");
        }
    }

    public void Dispose()
    {
        // Cancelling ends the pending WaitForConnectionAsync, which makes the loop exit.
        try { _listenerCts?.Cancel(); } catch { }
        _mutex?.Dispose();
    }
}
