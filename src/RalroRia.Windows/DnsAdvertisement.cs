/*
 * Publishes one DNS-SD service instance through the Windows dnsapi functions and withdraws it on
 * Dispose. The constructor builds the native instance and registers it with a completion delegate
 * that records Status and frees any instance handed back. It throws if either step fails. Dispose
 * deregisters once and parks the object in a static list, so the delegate stays reachable.
 */
using System.Runtime.InteropServices;

namespace RalroRia.Windows;

internal sealed class DnsAdvertisement : IDisposable
{
    private Request request;
    private IntPtr instance;
    /// <summary>
    /// Kept in a field so the delegate marshalled into Request stays alive as long as this object
    /// does.
    /// </summary>
    private readonly Completion callback;
    private static readonly List<DnsAdvertisement> Retired = [];

    public uint? Status { get; private set; }

    public DnsAdvertisement(string id, string name, ushort port)
    {
        callback = (status, _, returned) =>
        {
            Status = status;
            if (returned != IntPtr.Zero) DnsServiceFreeInstance(returned);
        };

        // Three TXT pairs, matching the count of 3: name is the caller's display name, v is 3 and
        // os is windows. For id "abc", the service name becomes "abc._ralroria3._tcp.local".
        instance = DnsServiceConstructInstance(
            id + "._ralroria3._tcp.local",
            Environment.MachineName + ".local",
            IntPtr.Zero, IntPtr.Zero, port, 0, 0, 3,
            ["name", "v", "os"], [name, "3", "windows"]);
        if (instance == IntPtr.Zero)
            throw new InvalidOperationException("Could not publish local discovery");

        request = new Request
        {
            Version = 1, Instance = instance, Callback = callback, Unicast = false
        };
        var result = DnsServiceRegister(ref request, IntPtr.Zero);
        // Only results 0 and 9506 are accepted. Any other result frees the constructed instance
        // and clears the field, so Dispose will not deregister it.
        if (result is not 0 and not 9506)
        {
            DnsServiceFreeInstance(instance);
            instance = IntPtr.Zero;
            throw new InvalidOperationException("Local discovery unavailable: " + result);
        }
    }

    public void Dispose()
    {
        // Zero means the instance was never registered or is already disposed, so repeated Dispose
        // calls do nothing.
        if (instance == IntPtr.Zero)
            return;
        DnsServiceDeRegister(ref request, IntPtr.Zero);
        Retired.Add(this);
        instance = IntPtr.Zero;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Completion(uint status, IntPtr context, IntPtr instance);

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr DnsServiceConstructInstance(
        string serviceName,
        string hostName,
        IntPtr ipv4,
        IntPtr ipv6,
        ushort port,
        ushort priority,
        ushort weight,
        uint count,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
        string[] keys,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
        string[] values);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceRegister(
        ref Request request,
        IntPtr cancel);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceDeRegister(
        ref Request request,
        IntPtr cancel);

    [DllImport("dnsapi.dll")]
    private static extern void DnsServiceFreeInstance(IntPtr instance);

    private struct Request
    {
        public uint Version;
        public uint InterfaceIndex;
        public IntPtr Instance;
        public Completion Callback;
        public IntPtr Context;
        public IntPtr Credentials;
        [MarshalAs(UnmanagedType.Bool)] public bool Unicast;
    }
}
