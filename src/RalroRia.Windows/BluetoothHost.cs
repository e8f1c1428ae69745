using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Channels;
using RalroRia.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace RalroRia.Windows;

/// <summary>
/// Runs a Bluetooth LE GATT peripheral service and bridges each subscribed client to a
/// BluetoothConnection that is registered with the HostEngine.
/// </summary>
internal sealed class BluetoothHost : IDisposable
{
    /// <summary>
    /// These fixed identifiers are what remote devices look up. Changing any of them changes what
    /// clients must search for.
    /// </summary>
    private static readonly Guid ServiceId = new("4210F0D0-69A9-4FB7-A802-4B829712B501");
    private static readonly Guid InfoId = new("4210F0D1-69A9-4FB7-A802-4B829712B501");
    private static readonly Guid InputId = new("4210F0D2-69A9-4FB7-A802-4B829712B501");
    private static readonly Guid OutputId = new("4210F0D3-69A9-4FB7-A802-4B829712B501");
    private readonly HostEngine host;
    /// <summary>
    /// Start, restart, subscription changes and writes are all queued here as delegates and run one
    /// at a time by Run. A full queue of 128 makes TryWrite return false at once, because FullMode
    /// Wait only affects WriteAsync.
    /// </summary>
    private readonly Channel<Func<Task>> events = Channel.CreateBounded<Func<Task>>(new BoundedChannelOptions(128)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    /// <summary>
    /// Keyed by the client device id and capped at four entries. It is concurrent because close
    /// callbacks and the advertisement handler use it outside the queue.
    /// </summary>
    private readonly ConcurrentDictionary<string, Peer> peers = new();
    private readonly CancellationTokenSource stopping = new();
    private GattServiceProvider? provider;
    private GattLocalCharacteristic? input;
    private GattLocalCharacteristic? output;
    /// <summary>
    /// Holds 0 while live and 1 after Dispose. It is set with Interlocked and read with Volatile so
    /// queued work and event handlers see the shutdown.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Written from the worker and event threads and read through Status from any thread, hence
    /// volatile.
    /// </summary>
    private volatile string status = "Bluetooth starting";
    public BluetoothHost(HostEngine host)
    {
        this.host = host;
        // Retry only enqueues work, so every start and restart still runs on Run's single reader.
        _ = Task.Run(Run);
        _ = Task.Run(Retry);
    }
    public string Status => status;
    private async Task Run()
    {
        try
        {
            await Start();
            // The loop ends when Dispose completes the writer. A failing item tears the service
            // down and sets the fallback status, but draining continues so a later Retry tick can
            // start it again.
            await foreach (var item in events.Reader.ReadAllAsync())
                try { await item(); } catch { StopService(); status = "Bluetooth unavailable; Wi-Fi is ready"; }
        }
        finally { StopService(); }
    }
    private async Task Retry()
    {
        // Every ten seconds a restart check is queued. When the queue is full, TryWrite drops that
        // tick.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            // Dispose cancels the wait, which ends the loop. Retry owns the token source and
            // disposes it.
            while (await timer.WaitForNextTickAsync(stopping.Token))
                events.Writer.TryWrite(async () =>
                {
                    // Restarts only when the host is not disposed and advertising is in neither
                    // started state. For example, after an Aborted status the next tick calls
                    // StopService, closing every peer, and then Start.
                    if (Volatile.Read(ref disposed) != 0 ||
                        provider?.AdvertisementStatus is GattServiceProviderAdvertisementStatus.Started or GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData)
                        return;
                    StopService();
                    await Start();
                });
        }
        catch (OperationCanceledException) { }
        finally { stopping.Dispose(); }
    }
    private async Task Start()
    {
        // Returns early on a missing adapter or when the peripheral role is unsupported. Provider
        // stays null in those cases, so each Retry tick tries again.
        if (Volatile.Read(ref disposed) != 0) return;
        try
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            if (adapter is null) { status = "Bluetooth unavailable; Wi-Fi is ready"; return; }
            if (!adapter.IsPeripheralRoleSupported) { status = "Bluetooth hosting unsupported; use Wi-Fi"; return; }
            var result = await GattServiceProvider.CreateAsync(ServiceId);
            if (result.Error != BluetoothError.Success) throw new IOException("GATT unavailable");
            provider = result.ServiceProvider;
            // Keeps at most 60 runes so a surrogate pair is never split. The info value is the
            // JSON of HostId and Name, served as a static read value.
            var name = string.Concat(host.Name.EnumerateRunes().Take(60).Select(r => r.ToString()));
            using var info = new DataWriter();
            info.WriteBytes(JsonSerializer.SerializeToUtf8Bytes(new { host.HostId, Name = name }));
            var infoCharacteristic = await provider.Service.CreateCharacteristicAsync(InfoId, new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Read,
                StaticValue = info.DetachBuffer(),
                ReadProtectionLevel = GattProtectionLevel.Plain
            });
            var inputResult = await provider.Service.CreateCharacteristicAsync(InputId, new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse,
                WriteProtectionLevel = GattProtectionLevel.Plain
            });
            var outputResult = await provider.Service.CreateCharacteristicAsync(OutputId, new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Notify,
                ReadProtectionLevel = GattProtectionLevel.Plain
            });
            // The three results are checked together. Any failure throws into the catch, which
            // stops the service.
            if (infoCharacteristic.Error != BluetoothError.Success ||
                inputResult.Error != BluetoothError.Success ||
                outputResult.Error != BluetoothError.Success)
                throw new IOException("GATT characteristics unavailable");
            // Dispose may have run during the awaits above. This check keeps a disposed host from
            // attaching handlers and advertising.
            if (Volatile.Read(ref disposed) != 0) { StopService(); return; }
            input = inputResult.Characteristic;
            output = outputResult.Characteristic;
            // StopService detaches exactly these three handlers.
            input.WriteRequested += OnWrite;
            output.SubscribedClientsChanged += OnSubscriptions;
            provider.AdvertisementStatusChanged += OnAdvertisement;
            provider.StartAdvertising(new GattServiceProviderAdvertisingParameters { IsConnectable = true, IsDiscoverable = true });
        }
        catch { StopService(); status = "Bluetooth unavailable; Wi-Fi is ready"; }
    }
    /// <summary>
    /// Runs outside the queue. It only sets status and closes connections, and their close
    /// callbacks remove the peers.
    /// </summary>
    private void OnAdvertisement(GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs args)
    {
        if (Volatile.Read(ref disposed) != 0) return;
        status = args.Status is GattServiceProviderAdvertisementStatus.Started or GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData
            ? "Bluetooth ready"
            : "Bluetooth unavailable; Wi-Fi is ready";
        // Stopped or Aborted closes every peer. Any other non-started state only changes the
        // status.
        if (args.Status is GattServiceProviderAdvertisementStatus.Stopped or GattServiceProviderAdvertisementStatus.Aborted)
            foreach (var peer in peers.Values)
                peer.Connection.Close();
    }
    private void OnSubscriptions(GattLocalCharacteristic sender, object args)
    {
        // The subscriber list is copied at event time, so the queued work reconciles against this
        // snapshot.
        var snapshot = sender.SubscribedClients.ToArray();
        // When the queue is full the change cannot be reconciled, so every peer is closed instead.
        if (!events.Writer.TryWrite(() =>
        {
            // sender != output drops events from a characteristic that a restart has replaced.
            if (Volatile.Read(ref disposed) != 0 || sender != output) return Task.CompletedTask;
            var active = snapshot.Select(c => c.Session.DeviceId.Id).ToHashSet();
            // Peers that no longer subscribe are closed first, which frees slots before new
            // clients are admitted.
            foreach (var peer in peers.Values)
                if (!active.Contains(peer.Id)) peer.Connection.Close();
            foreach (var client in snapshot)
            {
                var id = client.Session.DeviceId.Id;
                // A fifth subscriber is skipped and is only considered again on a later
                // subscription change.
                if (peers.ContainsKey(id) || peers.Count >= 4) continue;
                var peer = new Peer(this, id, client, sender);
                if (!peers.TryAdd(id, peer)) { peer.Connection.Close(); continue; }
                client.Session.SessionStatusChanged += peer.OnSession;
                host.Register(peer.Connection);
                peer.Connection.Start();
                // The session may have closed before SessionStatusChanged was hooked, and this
                // covers that gap.
                if (client.Session.SessionStatus == GattSessionStatus.Closed) peer.Connection.Close();
            }
            return Task.CompletedTask;
        })) foreach (var peer in peers.Values) peer.Connection.Close();
    }
    private void OnWrite(GattLocalCharacteristic sender, GattWriteRequestedEventArgs args)
    {
        // The deferral keeps the write pending until the queued work finishes. Every path,
        // including a full queue, completes it.
        var deferral = args.GetDeferral();
        var id = args.Session.DeviceId.Id;
        if (!events.Writer.TryWrite(async () =>
        {
            try
            {
                var request = await args.GetRequestAsync();
                // Rejects stale characteristics, nonzero offsets, and values that are empty or
                // over 512 bytes. It also rejects unknown or closed peers. Write-with-response
                // gets a protocol error, and write-without-response is dropped.
                if (request is null || Volatile.Read(ref disposed) != 0 || sender != input || request.Offset != 0 || request.Value.Length is 0 or > 512 || !peers.TryGetValue(id, out var peer) || peer.Connection.IsClosed)
                {
                    if (request?.Option == GattWriteOption.WriteWithResponse) request.RespondWithProtocolError(GattProtocolError.UnlikelyError);
                    return;
                }
                // Copies the buffer into a managed array before handing it to the connection.
                using var reader = DataReader.FromBuffer(request.Value);
                var bytes = new byte[(int)request.Value.Length];
                reader.ReadBytes(bytes);
                peer.Connection.Receive(bytes);
                if (request.Option == GattWriteOption.WriteWithResponse) request.Respond();
            }
            catch { if (peers.TryGetValue(id, out var peer)) peer.Connection.Close(); }
            finally { deferral.Complete(); }
        }))
        {
            // Queue full: the writer's connection is closed.
            if (peers.TryGetValue(id, out var peer)) peer.Connection.Close();
            deferral.Complete();
        }
    }
    /// <summary>
    /// Called from a connection's close callback. The key/value overload removes only this exact
    /// Peer, so a newer peer under the same id survives.
    /// </summary>
    private void Remove(Peer peer)
    {
        peers.TryRemove(new KeyValuePair<string, Peer>(peer.Id, peer));
        peer.Client.Session.SessionStatusChanged -= peer.OnSession;
    }
    /// <summary>
    /// Detaches the handlers, stops advertising while ignoring errors, and closes the peers. It
    /// then clears the fields so the next Start builds fresh objects.
    /// </summary>
    private void StopService()
    {
        if (input is not null) input.WriteRequested -= OnWrite;
        if (output is not null) output.SubscribedClientsChanged -= OnSubscriptions;
        if (provider is not null)
        {
            provider.AdvertisementStatusChanged -= OnAdvertisement;
            try { provider.StopAdvertising(); } catch { }
        }
        foreach (var peer in peers.Values) peer.Connection.Close();
        input = null; output = null; provider = null;
    }
    public void Dispose()
    {
        // Only the first call proceeds. It cancels Retry, completes the queue so Run drains and
        // then calls StopService, and closes peers immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopping.Cancel();
        events.Writer.TryComplete();
        foreach (var peer in peers.Values) peer.Connection.Close();
    }
    private sealed class Peer
    {
        public Peer(BluetoothHost owner, string id, GattSubscribedClient client, GattLocalCharacteristic output)
        {
            Id = id; Client = client;
            // A null key id resolves to null, and any other id is passed to the host. Sends are
            // split into notifications no larger than MaxNotificationSize; for example, 500 bytes
            // at size 182 go out as 182, 182 and 136.
            Connection = new BluetoothConnection(owner.host.HostId, keyId => keyId is null ? null : owner.host.ResolveKey(keyId), async (b, token) =>
            {
                var offset = 0;
                while (offset < b.Length)
                {
                    token.ThrowIfCancellationRequested();
                    var size = Math.Min(client.MaxNotificationSize, b.Length - offset);
                    // A size of zero would never advance the offset, so it is treated as an error.
                    if (size <= 0) throw new IOException("BLE notification unavailable");
                    using var writer = new DataWriter();
                    writer.WriteBytes(b.Slice(offset, size).ToArray());
                    // Each chunk waits for its notify result, and any status other than success
                    // aborts the whole send.
                    if ((await output.NotifyValueAsync(writer.DetachBuffer(), client).AsTask(token)).Status != GattCommunicationStatus.Success)
                        throw new IOException("BLE notification failed");
                    offset += size;
                }
            }, () => owner.Remove(this));
        }
        public string Id { get; }
        public GattSubscribedClient Client { get; }
        public BluetoothConnection Connection { get; }
        /// <summary>
        /// Closing the connection also removes this peer through the owner callback.
        /// </summary>
        public void OnSession(GattSession session, GattSessionStatusChangedEventArgs args)
        {
            if (args.Status == GattSessionStatus.Closed) Connection.Close();
        }
    }
}
