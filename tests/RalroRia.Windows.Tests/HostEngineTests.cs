/*
 * Drives a started HostEngine end to end, both over loopback TCP through the Phone client and
 * through a BluetoothConnection fed bytes directly. All input lands in a RecordingSink for
 * checking. Pairing reads the invitation id and secret from the invitation URL and proves them
 * with HMAC-SHA256 over the nonce in the host's hello. The device key a phone keeps is
 * HMAC(secret, "device:" + device id), and it later authenticates reconnects. The file also
 * defines RecordingSink and Phone, which DesktopTests uses as well.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRia.Core;

namespace RalroRia.Windows.Tests;

public sealed class HostEngineTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "ralroria-core-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingSink sink = new();
    private readonly HostEngine host;

    public HostEngineTests()
    {
        host = new HostEngine(new ProtectedIdentityStore(Path.Combine(directory, "identity.dpapi")), sink);
        // The host starts listening in the constructor, so Port is valid in every test. Each test
        // has its own identity file.
        host.Start();
    }

    public void Dispose()
    {
        host.Dispose();
        Directory.Delete(directory, true);
    }

    private static byte[] Hmac(byte[] key, byte[] message) { using var hmac = new HMACSHA256(key); return hmac.ComputeHash(message); }

    /// <summary>
    /// Parses the query of the invitation URL into unescaped values, then turns the base64url
    /// secret back into standard base64 with its padding. For example, 43 characters gives (4 - 43
    /// % 4) % 4 = 1, so one '=' is added; 44 characters gives 0.
    /// </summary>
    private static (string Id, byte[] Secret) Read(Invitation invitation)
    {
        var query = new Uri(invitation.Url).Query.TrimStart('?').Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
        var secret = query["secret"].Replace('-', '+').Replace('_', '/');
        return (query["id"], Convert.FromBase64String(secret.PadRight(secret.Length + (4 - secret.Length % 4) % 4, '=')));
    }

    /// <summary>
    /// The phone's proof is HMAC(secret, nonce from its hello). The returned key is computed by the
    /// test as the HMAC of "device:" plus the assigned id, which the host must derive the same way
    /// for Authenticate to work.
    /// </summary>
    private (Phone Phone, string Device, byte[] Key) Pair()
    {
        var (id, secret) = Read(host.NewInvitation());
        var phone = new Phone(host.Port);
        phone.Send(new { type = "pair", invitation = id, name = "Test phone", proof = Convert.ToBase64String(Hmac(secret, phone.Nonce)) });
        var paired = phone.Read();
        Assert.Equal("paired", paired.GetProperty("type").GetString());
        var device = paired.GetProperty("device").GetString()!;
        return (phone, device, Hmac(secret, Encoding.UTF8.GetBytes("device:" + device)));
    }

    /// <summary>
    /// Sends the auth message but reads no reply; the caller reads the host's answer.
    /// </summary>
    private Phone Authenticate(string device, byte[] key)
    {
        var phone = new Phone(host.Port);
        phone.Send(new { type = "auth", device, proof = Convert.ToBase64String(Hmac(key, phone.Nonce)) });
        return phone;
    }

    [Fact]
    public void PairedPhoneInputReachesTheSinkInOrder()
    {
        var (phone, device, _) = Pair();
        Assert.Equal(host.HostId, phone.Hello.GetProperty("host").GetString());
        Assert.Equal(new PairedDevice(device, "Test phone"), Assert.Single(host.Devices));
        // A successful pairing uses up the invitation.
        Assert.Null(host.Invitation);
        phone.Send(new { type = "text", text = "hi\n" });
        phone.Send(new { type = "move", dx = 5, dy = -3 });
        phone.Send(new { type = "button", button = "left", down = true });
        sink.WaitFor(3);
        Assert.Equal(new[] { "text hi\n", "move 5 -3", "button left True" }, sink.Calls);
        Assert.Equal(1, host.ConnectedCount);
        phone.Dispose();
        // Closing the phone makes the host release held input, recorded as the fourth call.
        sink.WaitFor(4);
        Assert.Equal("release", sink.Calls[3]);
    }

    [Fact]
    public void PairedDeviceReconnectsWithItsKey()
    {
        var (first, device, key) = Pair();
        first.Dispose();
        using var phone = Authenticate(device, key);
        Assert.Equal("ready", phone.Read().GetProperty("type").GetString());
        phone.Send(new { type = "key", key = "enter" });
        phone.Send(new { type = "scroll", clicks = -2 });
        sink.WaitFor(3);
        // The first call is the release from the first connection closing, so it is skipped.
        Assert.Equal(new[] { "key enter", "scroll -2" }, sink.Calls.Skip(1));
    }

    [Fact]
    public void RevokeClosesTheConnectionAndForgetsTheDevice()
    {
        var (phone, device, key) = Pair();
        host.Revoke(device);
        Assert.True(phone.IsClosed());
        Assert.Empty(host.Devices);
        Assert.Equal(0, host.ConnectedCount);
        using var again = Authenticate(device, key);
        // A revoked device's valid key is refused with reason "device".
        Assert.Equal("device", again.Read().GetProperty("reason").GetString());
    }

    [Fact]
    public void RefusalsNameTheirReasonAndClose()
    {
        var (id, secret) = Read(host.NewInvitation());
        using var wrong = new Phone(host.Port);
        // The proof covers 16 zero bytes instead of this connection's nonce, so it fails with
        // "proof" and the host closes the socket.
        wrong.Send(new { type = "pair", invitation = id, name = "Intruder", proof = Convert.ToBase64String(Hmac(secret, new byte[16])) });
        Assert.Equal("proof", wrong.Read().GetProperty("reason").GetString());
        Assert.True(wrong.IsClosed());
        using var early = new Phone(host.Port);
        // Input before pair or auth is a protocol error.
        early.Send(new { type = "text", text = "x" });
        Assert.Equal("protocol", early.Read().GetProperty("reason").GetString());
        using var huge = new Phone(host.Port);
        // The header declares 0x00010001 = 65,537 bytes and no body follows; the host refuses with
        // "protocol" on the header alone.
        huge.Write([0, 1, 0, 1]);
        Assert.Equal("protocol", huge.Read().GetProperty("reason").GetString());
        Assert.Empty(host.Devices);
        Assert.Empty(sink.Calls);
    }

    [Fact]
    public void AnInvitationWorksOnceAndNotAfterItExpires()
    {
        var (id, secret) = Read(host.NewInvitation());
        using var first = new Phone(host.Port);
        first.Send(new { type = "pair", invitation = id, name = "First", proof = Convert.ToBase64String(Hmac(secret, first.Nonce)) });
        Assert.Equal("paired", first.Read().GetProperty("type").GetString());
        using var second = new Phone(host.Port);
        second.Send(new { type = "pair", invitation = id, name = "Second", proof = Convert.ToBase64String(Hmac(secret, second.Nonce)) });
        // A second pairing with the same invitation is refused with "invitation".
        Assert.Equal("invitation", second.Read().GetProperty("reason").GetString());

        // With a zero lifetime the new invitation has already expired: Invitation reads null, and
        // pairing with it fails. Only the first device stays paired.
        host.InvitationLifetime = TimeSpan.Zero;
        (id, secret) = Read(host.NewInvitation());
        Assert.Null(host.Invitation);
        using var late = new Phone(host.Port);
        late.Send(new { type = "pair", invitation = id, name = "Late", proof = Convert.ToBase64String(Hmac(secret, late.Nonce)) });
        Assert.Equal("invitation", late.Read().GetProperty("reason").GetString());
        Assert.Single(host.Devices);
    }

    /// <summary>
    /// The connection is built with the host id, a key lookup that maps a null id to null, a send
    /// callback and an empty close callback. The send callback strips the 4-byte length prefix and
    /// stores the JSON, under a lock because it may run on another thread. The first frame sent is
    /// the hello with the nonce. The pair frame is then fed in the given number of chunks.
    /// </summary>
    private (BluetoothConnection Connection, List<JsonElement> Sent) PairOverBluetooth(int pieces)
    {
        var sent = new List<JsonElement>();
        var connection = new BluetoothConnection(host.HostId, id => id is null ? null : host.ResolveKey(id), (frame, _) =>
        {
            lock (sent) sent.Add(JsonDocument.Parse(frame.Slice(4)).RootElement.Clone());
            return Task.CompletedTask;
        }, () => { });
        host.Register(connection);
        connection.Start();
        var (id, secret) = Read(host.NewInvitation());
        var nonce = Convert.FromBase64String(WaitFor(sent, 1)[0].GetProperty("nonce").GetString()!);
        var pair = Phone.Frame(new { type = "pair", invitation = id, name = "Watch", proof = Convert.ToBase64String(Hmac(secret, nonce)) });
        // Ceiling division: a 100-byte frame in 3 pieces gives size 34, then chunks of 34, 34 and
        // 32.
        var size = (pair.Length + pieces - 1) / pieces;
        for (int offset = 0; offset < pair.Length; offset += size) connection.Receive(pair.Skip(offset).Take(size).ToArray());
        Assert.Equal("paired", WaitFor(sent, 2)[1].GetProperty("type").GetString());
        return (connection, sent);
    }

    [Fact]
    public void BluetoothFramesMayArriveInPieces()
    {
        var (connection, _) = PairOverBluetooth(pieces: 3);
        // Two frames arrive in one buffer, and the sink is read right after Receive returns, with
        // no wait.
        connection.Receive(Phone.Frame(new { type = "scroll", clicks = 1 }).Concat(Phone.Frame(new { type = "text", text = "ok" })).ToArray());
        Assert.Equal(new[] { "scroll 1", "text ok" }, sink.Calls);
        Assert.Equal(1, host.ConnectedCount);
        connection.Close();
        Assert.True(connection.IsClosed);
        Assert.Equal(0, host.ConnectedCount);
    }

    [Fact]
    public void PauseRefusesPairingAndDropsInput()
    {
        var (watch, _) = PairOverBluetooth(pieces: 1);
        var (id, secret) = Read(host.NewInvitation());
        // The Locked reason withdraws the open invitation, makes NewInvitation throw and refuses
        // pairing with "paused", even with an invitation issued earlier.
        host.SetPauseReason(PauseReason.Locked, true);
        Assert.Equal(PauseReason.Locked, host.PauseReasons);
        Assert.Null(host.Invitation);
        Assert.Throws<InvalidOperationException>(() => host.NewInvitation());
        using var newcomer = new Phone(host.Port);
        newcomer.Send(new { type = "pair", invitation = id, name = "Newcomer", proof = Convert.ToBase64String(Hmac(secret, newcomer.Nonce)) });
        Assert.Equal("paused", newcomer.Read().GetProperty("reason").GetString());
        watch.Receive(Phone.Frame(new { type = "move", dx = 1, dy = 1 }));
        host.SetPaused(true);
        host.SetPauseReason(PauseReason.Locked, false);
        Assert.True(host.Paused);
        host.SetPaused(false);
        watch.Receive(Phone.Frame(new { type = "move", dx = 2, dy = 2 }));
        // The three releases come from the pause changes. The move sent while paused never reaches
        // the sink, and only the move after the last resume does.
        Assert.Equal(new[] { "release", "release", "release", "move 2 2" }, sink.Calls);
    }

    [Fact]
    public void AFailedReleaseFaultsInputUntilAReleaseSucceeds()
    {
        var (watch, _) = PairOverBluetooth(pieces: 1);
        sink.FailRelease = true;
        host.SetPaused(true);
        host.SetPaused(false);
        // The failed release sets InputFaulted, and input is dropped until another
        // SetPaused(false) retries the release and it succeeds.
        Assert.True(host.InputFaulted);
        watch.Receive(Phone.Frame(new { type = "move", dx = 1, dy = 1 }));
        sink.FailRelease = false;
        host.SetPaused(false);
        Assert.False(host.InputFaulted);
        watch.Receive(Phone.Frame(new { type = "move", dx = 2, dy = 2 }));
        Assert.Equal(new[] { "release", "move 2 2" }, sink.Calls);
    }

    /// <summary>
    /// Waits up to 5 seconds and returns a copy even if fewer frames arrived; the caller's indexing
    /// then fails instead.
    /// </summary>
    private static List<JsonElement> WaitFor(List<JsonElement> sent, int count)
    {
        SpinWait.SpinUntil(() => { lock (sent) return sent.Count >= count; }, 5000);
        lock (sent) return sent.ToList();
    }

    [Fact]
    public void IdentitySurvivesAReload()
    {
        var (phone, device, key) = Pair();
        phone.Dispose();
        host.Dispose();
        using var reloaded = new HostEngine(new ProtectedIdentityStore(Path.Combine(directory, "identity.dpapi")), sink);
        Assert.Equal(host.HostId, reloaded.HostId);
        // The reloaded host resolves the same device key bytes from the saved identity.
        Assert.Equal(key, reloaded.ResolveKey(device));
        Assert.Equal("Test phone", Assert.Single(reloaded.Devices).Name);
        File.WriteAllBytes(Path.Combine(directory, "broken.dpapi"), [1, 2, 3]);
        // Three arbitrary bytes are not valid protected data, so Load throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new ProtectedIdentityStore(Path.Combine(directory, "broken.dpapi")).Load());
    }
}

/// <summary>
/// Records each input call as text in a locked list, so the host's threads and the test can share
/// it. Calls returns a snapshot. WaitFor fails after 5 seconds and lists what arrived.
/// </summary>
internal sealed class RecordingSink : IInputSink
{
    private readonly List<string> calls = [];
    public bool FailRelease { get; set; }
    public string[] Calls { get { lock (calls) return calls.ToArray(); } }
    private void Add(string call) { lock (calls) calls.Add(call); }
    public void WaitFor(int count) => Assert.True(SpinWait.SpinUntil(() => Calls.Length >= count, 5000), string.Join(", ", Calls));
    public void Move(int dx, int dy) => Add($"move {dx} {dy}");
    public void Button(string button, bool down) => Add($"button {button} {down}");
    public void Scroll(int clicks) => Add($"scroll {clicks}");
    public void Text(string text) => Add("text " + text);
    public void Key(string key) => Add("key " + key);
    /// <summary>
    /// With FailRelease set, ReleaseAll throws and records nothing.
    /// </summary>
    public void ReleaseAll() { if (FailRelease) throw new InvalidOperationException("refused"); Add("release"); }
}

/// <summary>A phone client written from the README's protocol section.</summary>
internal sealed class Phone : IDisposable
{
    /// <summary>
    /// The constructor connects and reads the host's hello at once, so the host must speak first.
    /// The 5-second read timeout turns a missing reply into an IOException instead of a hang.
    /// </summary>
    private readonly TcpClient client = new();
    private readonly NetworkStream stream;

    public Phone(int port)
    {
        client.Connect(IPAddress.Loopback, port);
        stream = client.GetStream();
        stream.ReadTimeout = 5000;
        Hello = Read();
    }

    public JsonElement Hello { get; }
    public byte[] Nonce => Convert.FromBase64String(Hello.GetProperty("nonce").GetString()!);

    public static byte[] Frame(object message)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        // Prefixes the UTF-8 JSON with its length as 4 big-endian bytes; 300 bytes gives 00 00 01
        // 2C.
        return new[] { (byte)(json.Length >> 24), (byte)(json.Length >> 16), (byte)(json.Length >> 8), (byte)json.Length }.Concat(json).ToArray();
    }

    public void Send(object message) => Write(Frame(message));
    public void Write(byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

    public JsonElement Read()
    {
        var header = Exactly(4);
        using var document = JsonDocument.Parse(Exactly(header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]));
        return document.RootElement.Clone();
    }

    private byte[] Exactly(int count)
    {
        var bytes = new byte[count];
        // Stream reads may return fewer bytes than asked, so this loops. A read of 0 means the
        // host closed the connection, and that throws EndOfStreamException.
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(bytes, read, count - read)) == 0) throw new EndOfStreamException();
        return bytes;
    }

    /// <summary>
    /// True at end of stream or when the read fails with an IOException, including the 5-second
    /// timeout. If a byte arrives instead, it is consumed and the result is false.
    /// </summary>
    public bool IsClosed()
    {
        try { return stream.Read(new byte[1], 0, 1) == 0; }
        catch (IOException) { return true; }
    }

    public void Dispose() => client.Dispose();
}
