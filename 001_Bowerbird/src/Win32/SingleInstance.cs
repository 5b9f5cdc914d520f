/*
 * Keeps one running copy per profile. A named mutex in the session marks the owner, and a named
 * pipe of the same name (plus the session id) carries one-line requests from later launches to
 * it: a request is a UTF-8 line, and the owner answers with one line. The owner answers each
 * sender on its own, so one request still being handled holds up no other, and runs each on the
 * UI thread; SendTo also reports which process answered.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Windows.Threading;

namespace Bowerbird.Win32;

/// <summary>
/// The App makes one per launch: the constructor claims the profile's instance if no other copy
/// holds it (<see cref="IsOwner"/>), <see cref="TryTakeOver"/> waits for a copy that is going away,
/// and the owner calls <see cref="Serve"/> to answer later launches. Dispose stops serving and
/// lets the instance go.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>How long a connected sender gets to deliver its request line.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private CancellationTokenSource? _serving;

    /// <summary>Claims the instance <paramref name="name"/> (Profile.InstanceName) unless another
    /// copy holds it.</summary>
    public SingleInstance(string name)
    {
        _pipeName = PipeName(name);
        _mutex = new Mutex(false, MutexName(name));
        IsOwner = Acquire(TimeSpan.Zero);
    }

    /// <summary>True once this copy holds the instance.</summary>
    public bool IsOwner { get; private set; }

    /// <summary>Whether some copy holds or is claiming the instance <paramref name="name"/>.</summary>
    public static bool IsRunning(string name)
    {
        if (!Mutex.TryOpenExisting(MutexName(name), out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>Waits up to <paramref name="timeout"/> for the holder to let the instance go
    /// (or to end) and claims it. True when this copy is the owner afterwards.</summary>
    public bool TryTakeOver(TimeSpan timeout)
    {
        if (!IsOwner) IsOwner = Acquire(timeout);
        return IsOwner;
    }

    /// <summary>
    /// Sends one request to the owner of <paramref name="name"/> and returns its reply with the
    /// owner's process id. The reply is null when nobody answered within
    /// <paramref name="timeout"/>; the id is 0 when no owner was reached.
    /// </summary>
    public static (string? Reply, uint Pid) SendTo(string name, string message, TimeSpan timeout)
        // Run on the pool, so a caller on the UI thread blocks without the awaits needing it.
        => Task.Run(() => SendAsync(name, message, timeout)).GetAwaiter().GetResult();

    /// <summary>
    /// Starts answering requests, for the owner only; call it on the UI thread. Each request is
    /// handed to <paramref name="handler"/> on that thread, and its result is the reply.
    /// </summary>
    public void Serve(Func<string, Task<string>> handler)
    {
        if (!IsOwner || _serving is not null) return;
        _serving = new CancellationTokenSource();
        var dispatcher = Dispatcher.CurrentDispatcher;
        var stop = _serving.Token;
        _ = Task.Run(() => ServeAsync(
            request => dispatcher.InvokeAsync(() => handler(request)).Task.Unwrap(), stop));
    }

    private async Task ServeAsync(Func<string, Task<string>> handle, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // A new pipe instance for each sender, answered on its own: a request still being
                // handled, such as one with a dialog open, doesn't hold up the next.
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop);
                _ = AnswerAsync(pipe, handle, stop);
                pipe = null;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                Log.Error($"instance channel: {e.Message}");
                // A pause keeps a persistent failure, such as a pipe name taken, from spinning.
                try { await Task.Delay(TimeSpan.FromSeconds(1), stop); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                if (pipe is not null) await pipe.DisposeAsync();
            }
        }
    }

    /// <summary>Reads one request line from a connected sender and writes the handler's reply.</summary>
    private static async Task AnswerAsync(NamedPipeServerStream connected, Func<string, Task<string>> handle, CancellationToken stop)
    {
        await using var pipe = connected;
        try
        {
            string? request;
            using (var reading = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                reading.CancelAfter(RequestTimeout);
                using var reader = new StreamReader(pipe, Utf8, false, 1024, leaveOpen: true);
                request = await reader.ReadLineAsync(reading.Token);
            }
            if (request is null) return;

            string reply;
            try { reply = await handle(request); }
            catch (Exception e)
            {
                Log.Error($"instance request failed: {e.Message}");
                reply = "error";
            }
            await pipe.WriteAsync(Utf8.GetBytes(reply + "\n"), stop);
            await pipe.FlushAsync(stop);
            // Closing the pipe before the sender has read would throw the reply away. A sender
            // that has read and closed already breaks the pipe, which is no failure.
            try { pipe.WaitForPipeDrain(); }
            catch (IOException) { }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Error($"instance channel: {e.Message}"); }
    }

    private static async Task<(string? Reply, uint Pid)> SendAsync(string name, string message, TimeSpan timeout)
    {
        uint pid = 0;
        try
        {
            using var limit = new CancellationTokenSource(timeout);
            await using var pipe = new NamedPipeClientStream(".", PipeName(name), PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Waits while the pipe is missing or busy, until the timeout.
            await pipe.ConnectAsync(limit.Token);
            Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid);
            await pipe.WriteAsync(Utf8.GetBytes(message + "\n"), limit.Token);
            await pipe.FlushAsync(limit.Token);
            using var reader = new StreamReader(pipe, Utf8, false, 1024, leaveOpen: true);
            return (await reader.ReadLineAsync(limit.Token), pid);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException)
        {
            Log.Info($"instance channel: no reply ({e.GetType().Name})");
            return (null, pid);
        }
    }

    /// <summary>An ended owner leaves the mutex abandoned, and taking it then still makes this
    /// copy the owner.</summary>
    private bool Acquire(TimeSpan timeout)
    {
        try { return _mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>"Local\" keeps the mutex to this sign-in session.</summary>
    private static string MutexName(string name) => @"Local\" + name;

    /// <summary>Pipe names are machine-wide, so the session id keeps sessions apart.</summary>
    private static string PipeName(string name) => $"{name}.{Process.GetCurrentProcess().SessionId}";

    public void Dispose()
    {
        _serving?.Cancel();
        if (IsOwner)
        {
            // Ownership belongs to the thread that claimed it; from any other thread the handle is
            // only closed, which leaves the mutex abandoned for the next copy.
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            IsOwner = false;
        }
        _mutex.Dispose();
    }
}
