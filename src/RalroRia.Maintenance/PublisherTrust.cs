/*
 * Checks that a file has a signature accepted by WinVerifyTrust and that the signing certificate
 * has a fixed thumbprint, and checks a package folder against its manifest. VerifyFile marshals a
 * file-info block to unmanaged memory, runs the verification, walks from the returned state to the
 * first signer's certificate and compares its thumbprint. Verify applies that check to three files
 * and then compares the product version of two of them with the manifest.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using RalroRia.Setup;

namespace RalroRia.Maintenance;

public sealed class PublisherTrust : IPackageVerifier
{
    public const string Thumbprint = "2A9C75A8DB226D693AABBCB332FD90F67B88ADCE";
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counter);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificate);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    public void Verify(string directory, PackageManifest manifest)
    {
        // Uninstall.exe is signature-checked only; the version comparison below covers the two
        // other executables.
        foreach (string file in new[] { "RalroRia.exe", "RalroRia.Maintenance.exe", "Uninstall.exe" })
            VerifyFile(Path.Combine(directory, file));
        // The comparison is an exact ordinal string match, so a manifest version of 1.2.0 does not
        // match a file reporting 1.2.0+build.
        foreach (string file in new[] { "RalroRia.exe", "RalroRia.Maintenance.exe" })
        {
            // Signed productVersion includes prerelease/buildmetadata semantics,
            // unlike a truncated Win32 version array.
            if (System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(directory, file)).ProductVersion != manifest.Version)
                throw new InvalidDataException("Signed payload version mismatch");
        }
    }

    public static void VerifyFile(string path)
    {
        Installation.GuardPath(path);
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        // TrustData refers to this struct by pointer, so it is copied into unmanaged memory.
        // StructureToPtr allocates the path string there, and DestroyStructure frees it in the
        // finally block.
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), UIChoice = 2, UnionChoice = 1, File = filePtr, RevocationChecks = 1, ProviderFlags = 128, StateAction = 1 };
        try {
            Marshal.StructureToPtr(file, filePtr, false);
            // Any non-zero result from the verification is treated as an invalid signature.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) throw new InvalidDataException("Publisher signature invalid");
            IntPtr stateData = WTHelperProvDataFromStateData(data.StateData);
            // Each step of the walk yields zero when nothing is found, so a missing state, signer
            // or certificate all end in the same exception. Only signer 0 and certificate 0 are
            // examined.
            IntPtr signer = stateData == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(stateData, 0, false, 0);
            IntPtr certificate = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
            if (certificate == IntPtr.Zero) throw new InvalidDataException("Verified publisher certificate missing");
            var provider = Marshal.PtrToStructure<ProviderCertificate>(certificate);
            if (provider.Context == IntPtr.Zero) throw new InvalidDataException("Publisher certificate context missing");
            var context = Marshal.PtrToStructure<CertificateContext>(provider.Context);
            // The encoded length must lie between 1 and 1048576 bytes before the bytes are copied
            // into a managed array and parsed.
            if (context.Length > 1048576 || context.Length == 0 || context.Encoded == IntPtr.Zero)
                throw new InvalidDataException("Invalid publisher certificate");
            byte[] encoded = new byte[checked((int)context.Length)];
            Marshal.Copy(context.Encoded, encoded, 0, encoded.Length);
            using var publisher = X509CertificateLoader.LoadCertificate(encoded);
            if (!string.Equals(publisher.Thumbprint, Thumbprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Publisher mismatch");
        }
        finally {
            // On every path, including failures, a second call is made with StateAction set to 2,
            // and the unmanaged file block is freed afterwards.
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.DestroyStructure<TrustFile>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// Only the leading fields of the native record are declared, enough to read the encoded bytes
    /// and their length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct CertificateContext { public uint Encoding; public IntPtr Encoded; public uint Length; }
    [StructLayout(LayoutKind.Sequential)] private struct ProviderCertificate { public uint Size; public IntPtr Context; }
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size; public IntPtr PolicyCallback; public IntPtr SIPClient; public uint UIChoice;
        public uint RevocationChecks; public uint UnionChoice; public IntPtr File; public uint StateAction;
        public IntPtr StateData; public IntPtr URLReference; public uint ProviderFlags; public uint UIContext; public IntPtr SignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr Handle; public IntPtr KnownSubject; }
}
