// Stand-in for the Windows Runtime Bluetooth LE and stream APIs (Windows.Devices.Bluetooth,
// Windows.Devices.Bluetooth.GenericAttributeProfile, Windows.Storage.Streams) on machines
// without Windows. Only the members that BluetoothHost calls. This machine has no radio:
// BluetoothAdapter.GetDefaultAsync() completes with null, so the host reports Bluetooth as
// unavailable and the members behind it are never reached; they throw NotSupportedException.
#pragma warning disable CS0067 // the events of a radio that is never there are never raised

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        private BluetoothAdapter() { }
        public static Task<BluetoothAdapter?> GetDefaultAsync() => Task.FromResult<BluetoothAdapter?>(null);
        public bool IsPeripheralRoleSupported => throw new NotSupportedException();
    }

    public enum BluetoothError { Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError, DisabledByPolicy, NotSupported, DisabledByUser, ConsentRequired, TransportNotSupported }

    public sealed class BluetoothDeviceId
    {
        public string Id => throw new NotSupportedException();
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    using Windows.Storage.Streams;

    public enum GattServiceProviderAdvertisementStatus { Created, Stopped, Started, Aborted, StartedWithoutAllAdvertisementData }
    public enum GattProtectionLevel { Plain, AuthenticationRequired, EncryptionRequired, EncryptionAndAuthenticationRequired }
    public enum GattSessionStatus { Closed, Active }
    /// <summary>
    /// The enum values here follow declaration order, so WriteWithoutResponse is 0 and
    /// WriteWithResponse is 1; in the Windows Runtime GattWriteOption it is the other way round
    /// (WriteWithResponse 0, WriteWithoutResponse 1), so only comparisons by name give the same
    /// result.
    /// </summary>
    public enum GattWriteOption { WriteWithoutResponse, WriteWithResponse }
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    /// <summary>
    /// Only the first six flags are declared, with the same values as Windows; the Windows enum
    /// also has AuthenticatedSignedWrites, ExtendedProperties, ReliableWrites and
    /// WritableAuxiliaries.
    /// </summary>
    [Flags]
    public enum GattCharacteristicProperties : uint { None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32 }

    public static class GattProtocolError
    {
        public static byte UnlikelyError => 0x0E;
    }

    public sealed class GattServiceProvider
    {
        private GattServiceProvider() { }
        public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid) => throw new NotSupportedException();
        public GattLocalService Service => throw new NotSupportedException();
        public GattServiceProviderAdvertisementStatus AdvertisementStatus => throw new NotSupportedException();
        public event Action<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;
        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters) => throw new NotSupportedException();
        public void StopAdvertising() => throw new NotSupportedException();
    }

    public sealed class GattServiceProviderResult
    {
        public BluetoothError Error => throw new NotSupportedException();
        public GattServiceProvider ServiceProvider => throw new NotSupportedException();
    }

    public sealed class GattServiceProviderAdvertisingParameters
    {
        public bool IsConnectable { get; set; }
        public bool IsDiscoverable { get; set; }
    }

    public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs
    {
        public GattServiceProviderAdvertisementStatus Status => throw new NotSupportedException();
    }

    public sealed class GattLocalService
    {
        public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters) => throw new NotSupportedException();
    }

    public sealed class GattLocalCharacteristicParameters
    {
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public IBuffer? StaticValue { get; set; }
        public GattProtectionLevel ReadProtectionLevel { get; set; }
        public GattProtectionLevel WriteProtectionLevel { get; set; }
    }

    public sealed class GattLocalCharacteristicResult
    {
        public BluetoothError Error => throw new NotSupportedException();
        public GattLocalCharacteristic Characteristic => throw new NotSupportedException();
    }

    public sealed class GattLocalCharacteristic
    {
        public IReadOnlyList<GattSubscribedClient> SubscribedClients => throw new NotSupportedException();
        public event Action<GattLocalCharacteristic, GattWriteRequestedEventArgs>? WriteRequested;
        public event Action<GattLocalCharacteristic, object>? SubscribedClientsChanged;
        public Task<GattClientNotificationResult> NotifyValueAsync(IBuffer value, GattSubscribedClient subscribedClient) => throw new NotSupportedException();
    }

    public sealed class GattClientNotificationResult
    {
        public GattCommunicationStatus Status => throw new NotSupportedException();
    }

    public sealed class GattSubscribedClient
    {
        public GattSession Session => throw new NotSupportedException();
        public ushort MaxNotificationSize => throw new NotSupportedException();
    }

    public sealed class GattSession
    {
        public BluetoothDeviceId DeviceId => throw new NotSupportedException();
        public GattSessionStatus SessionStatus => throw new NotSupportedException();
        public event Action<GattSession, GattSessionStatusChangedEventArgs>? SessionStatusChanged;
    }

    public sealed class GattSessionStatusChangedEventArgs
    {
        public GattSessionStatus Status => throw new NotSupportedException();
    }

    public sealed class GattWriteRequestedEventArgs
    {
        public GattSession Session => throw new NotSupportedException();
        public Deferral GetDeferral() => throw new NotSupportedException();
        public Task<GattWriteRequest?> GetRequestAsync() => throw new NotSupportedException();
    }

    public sealed class Deferral
    {
        public void Complete() => throw new NotSupportedException();
    }

    public sealed class GattWriteRequest
    {
        public uint Offset => throw new NotSupportedException();
        public IBuffer Value => throw new NotSupportedException();
        public GattWriteOption Option => throw new NotSupportedException();
        public void Respond() => throw new NotSupportedException();
        public void RespondWithProtocolError(byte protocolError) => throw new NotSupportedException();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public sealed class DataWriter : IDisposable
    {
        public void WriteBytes(byte[] value) => throw new NotSupportedException();
        public IBuffer DetachBuffer() => throw new NotSupportedException();
        public void Dispose() { }
    }

    public sealed class DataReader : IDisposable
    {
        private DataReader() { }
        public static DataReader FromBuffer(IBuffer buffer) => throw new NotSupportedException();
        public void ReadBytes(byte[] value) => throw new NotSupportedException();
        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncOperationExtensions
    {
        /// <summary>The operation as a task that ends early, cancelled, when the token is.</summary>
        public static async Task<T> AsTask<T>(this Task<T> operation, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<T>();
            // When the token fires, only the wait ends, as a cancelled task; the operation itself
            // is never told and keeps running, unlike the Windows Runtime AsTask, which also asks
            // the operation to cancel. A token that is already cancelled runs the callback at
            // once, so the result is cancelled straight away.
            using (token.Register(() => cancelled.TrySetCanceled(token)))
                return await await Task.WhenAny(operation, cancelled.Task);
        }
    }
}
