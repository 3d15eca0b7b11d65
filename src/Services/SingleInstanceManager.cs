/*
 * Keeps one copy of the app per user. The first copy holds a named mutex and listens on a named
 * pipe; a later copy sends its arguments through that pipe (one JSON array per connection) and
 * exits, and the first copy raises ActivationArgsReceived with them.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace GallaVia.Services;

public sealed class SingleInstanceManager : IDisposable
{
    private static readonly string Name = "GallaVia." + Environment.UserName;
    private static readonly string PipeName = Name + ".activation";

    private readonly CancellationTokenSource _stop = new();
    private Mutex? _mutex;

    public event EventHandler<string[]>? ActivationArgsReceived;

    /// <summary>True when this is the first copy, which then holds the lock until Dispose.</summary>
    public bool TryAcquire()
    {
        _mutex = new Mutex(true, Name, out bool createdNew);
        if (createdNew) return true;
        _mutex.Dispose();
        _mutex = null;
        return false;
    }

    /// <summary>Passes the arguments to the first copy; gives up quietly when it does not answer.</summary>
    public static void ForwardArgsToPrimaryInstance(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.Write(JsonSerializer.Serialize(args));
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    public void StartListening() => _ = ListenAsync(_stop.Token);

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var reader = new StreamReader(pipe);
                var args = JsonSerializer.Deserialize<string[]>(await reader.ReadToEndAsync(token).ConfigureAwait(false));
                if (args is not null) ActivationArgsReceived?.Invoke(this, args);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e) when (e is IOException or JsonException) { }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (_mutex is not null)
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
