using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRia.Core;

/// <summary>
/// One phone's session, whatever carries its bytes: frames are a 4-byte big-endian length and
/// that many bytes of a UTF-8 JSON object. The host says hello with a nonce; the phone pairs with
/// an invitation or authenticates with its device key, then sends input. Frames go out one at a
/// time through send.
/// </summary>
public class HostConnection
{
    private const int MaxFrame = 65536;
    private readonly string hostId;
    private readonly Func<string?, byte[]?> resolveKey;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> send;
    private readonly Action closed;
    private readonly byte[] nonce = RandomNumberGenerator.GetBytes(16);
    private readonly CancellationTokenSource closing = new();
    private readonly object receiving = new(), sendGate = new();
    private Task sending = Task.CompletedTask;
    private byte[] received = new byte[1024];
    private int count, closedFlag;
    private volatile bool refused;
    private HostEngine? engine;

    public HostConnection(string hostId, Func<string?, byte[]?> resolveKey, Func<ReadOnlyMemory<byte>, CancellationToken, Task> send, Action closed)
    {
        this.hostId = hostId; this.resolveKey = resolveKey; this.send = send; this.closed = closed;
    }

    public bool IsClosed => Volatile.Read(ref closedFlag) != 0;

    /// <summary>The paired device this connection speaks for, once it paired or authenticated.</summary>
    internal string? DeviceId { get; set; }

    internal void Attach(HostEngine owner) => engine = owner;

    public void Start() => Send(new { type = "hello", version = 3, host = hostId, name = engine?.Name, nonce = Convert.ToBase64String(nonce) });

    /// <summary>Takes the next bytes of the stream; they may hold part of a frame or several.</summary>
    public void Receive(byte[] bytes)
    {
        lock (receiving)
        {
            if (IsClosed || refused) return;
            if (count + bytes.Length > received.Length) Array.Resize(ref received, Math.Max(received.Length * 2, count + bytes.Length));
            Buffer.BlockCopy(bytes, 0, received, count, bytes.Length);
            count += bytes.Length;
            int offset = 0;
            while (count - offset >= 4 && !IsClosed && !refused)
            {
                int length = received[offset] << 24 | received[offset + 1] << 16 | received[offset + 2] << 8 | received[offset + 3];
                if (length is < 1 or > MaxFrame) { Refuse("protocol"); return; }
                if (count - offset - 4 < length) break;
                Handle(new ReadOnlyMemory<byte>(received, offset + 4, length));
                offset += 4 + length;
            }
            Buffer.BlockCopy(received, offset, received, 0, count - offset);
            count -= offset;
        }
    }

    private void Handle(ReadOnlyMemory<byte> frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var message = document.RootElement;
            var type = message.GetProperty("type").GetString();
            if (DeviceId is not null) { engine?.Deliver(Input(message, type)); return; }
            if (engine is null) throw new RefusedException("protocol");
            if (type == "pair")
            {
                var proof = Convert.FromBase64String(message.GetProperty("proof").GetString()!);
                var device = engine.Pair(this, message.GetProperty("invitation").GetString()!, message.GetProperty("name").GetString()!, proof, nonce);
                Send(new { type = "paired", device });
            }
            else if (type == "auth")
            {
                if (engine.Paused) throw new RefusedException("paused");
                var device = message.GetProperty("device").GetString();
                var key = resolveKey(device) ?? throw new RefusedException("device");
                if (!CryptographicOperations.FixedTimeEquals(Proof(key, nonce), Convert.FromBase64String(message.GetProperty("proof").GetString()!))) throw new RefusedException("proof");
                engine.Join(this, device!);
                Send(new { type = "ready" });
            }
            else throw new RefusedException("protocol");
        }
        catch (RefusedException refusal) { Refuse(refusal.Message); }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException) { Refuse("protocol"); }
    }

    private static Action<IInputSink> Input(JsonElement message, string? type)
    {
        switch (type)
        {
            case "move": { var dx = message.GetProperty("dx").GetInt32(); var dy = message.GetProperty("dy").GetInt32(); return sink => sink.Move(dx, dy); }
            case "button": { var button = message.GetProperty("button").GetString()!; var down = message.GetProperty("down").GetBoolean(); return sink => sink.Button(button, down); }
            case "scroll": { var clicks = message.GetProperty("clicks").GetInt32(); return sink => sink.Scroll(clicks); }
            case "text": { var text = message.GetProperty("text").GetString()!; return sink => sink.Text(text); }
            case "key": { var key = message.GetProperty("key").GetString()!; return sink => sink.Key(key); }
            default: throw new RefusedException("protocol");
        }
    }

    /// <summary>HMAC-SHA256 of the message under the key: the pairing and reconnect proofs, and the device key.</summary>
    internal static byte[] Proof(byte[] key, byte[] message) => CryptographicOperations.HmacData(HashAlgorithmName.SHA256, key, message);
    internal static byte[] Proof(byte[] key, string message) => Proof(key, Encoding.UTF8.GetBytes(message));

    private void Refuse(string reason)
    {
        refused = true;
        engine?.Diagnostic("refused: " + reason);
        Send(new { type = "error", reason });
        lock (sendGate) sending = sending.ContinueWith(_ => Close(), TaskScheduler.Default);
    }

    private void Send(object message)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + json.Length];
        frame[0] = (byte)(json.Length >> 24); frame[1] = (byte)(json.Length >> 16); frame[2] = (byte)(json.Length >> 8); frame[3] = (byte)json.Length;
        Buffer.BlockCopy(json, 0, frame, 4, json.Length);
        lock (sendGate) sending = After(sending, frame);
    }

    private async Task After(Task previous, byte[] frame)
    {
        await previous;
        if (IsClosed) return;
        try { await send(frame, closing.Token); }
        catch (Exception error) { engine?.Diagnostic("send failed: " + error.Message); Close(); }
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref closedFlag, 1) != 0) return;
        closing.Cancel();
        engine?.Closed(this);
        closed();
    }
}

/// <summary>Ends a session with the given reason: paused, invitation, proof, device or protocol.</summary>
internal sealed class RefusedException(string reason) : Exception(reason);

/// <summary>A phone's session over Bluetooth LE: its writes arrive through Receive, and the host's frames leave as notifications.</summary>
public sealed class BluetoothConnection(string hostId, Func<string?, byte[]?> resolveKey, Func<ReadOnlyMemory<byte>, CancellationToken, Task> send, Action closed)
    : HostConnection(hostId, resolveKey, send, closed)
{
}
