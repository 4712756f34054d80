/*
 * Stores one worker enrollment (device id and token) as a generic-password item in the macOS
 * keychain, under a service name derived from the state directory. Load and Save each open a
 * short-lived Keychain wrapper for that service and move the record as UTF-8 JSON bytes. They zero
 * the byte buffer afterwards, whether the step succeeds or fails. Both apply the same checks: a
 * non-blank device id, and a non-blank token of at most 4096 characters with no control
 * characters. Failures surface as WorkerException codes. The wrapper builds CoreFoundation objects
 * through P/Invoke, tracks each one it creates and releases them when disposed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvriTor.Contracts;

namespace EvriTor.Core.AdminRunner;

public sealed class WorkerEnrollmentStore
{
    private readonly string service;

    public WorkerEnrollmentStore(string stateDirectory)
    {
        if (!Path.IsPathFullyQualified(stateDirectory)) throw new WorkerException("invalid_input");
        // Hashing the resolved full path gives each state directory its own fixed-length service
        // name, so "/var/a/../b" and "/var/b" share one keychain item while "/var/c" gets another.
        service = "EvriTor.AdminWorker." + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(stateDirectory))));
    }

    public WorkerEnrollment? Load()
    {
        // Off macOS this throws rather than returning null, so a caller can tell a missing store
        // apart from a missing enrollment.
        if (!OperatingSystem.IsMacOS()) throw new WorkerException("credential_store_unavailable");
        using var keychain = new Keychain(service);
        var bytes = keychain.Read();
        if (bytes is null) return null;
        try
        {
            var value = JsonSerializer.Deserialize<WorkerEnrollment>(bytes);
            // A record that parses but breaks the Save rules is reported the same way as malformed
            // JSON.
            if (value is null || string.IsNullOrWhiteSpace(value.DeviceId) || string.IsNullOrWhiteSpace(value.Token) || value.Token.Length > 4_096 || value.Token.Any(char.IsControl)) throw new WorkerException("device_denied");
            return value;
        }
        catch (JsonException)
        {
            throw new WorkerException("device_denied");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Save(WorkerEnrollment value)
    {
        if (!OperatingSystem.IsMacOS()) throw new WorkerException("credential_store_unavailable");
        // Validation runs before the keychain is opened, so an invalid record is never written.
        if (string.IsNullOrWhiteSpace(value.DeviceId) || string.IsNullOrWhiteSpace(value.Token) || value.Token.Length > 4_096 || value.Token.Any(char.IsControl)) throw new WorkerException("device_denied");
        using var keychain = new Keychain(service);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        try { keychain.Write(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private sealed class Keychain : IDisposable
    {
        private const string Security = "/System/Library/Frameworks/Security.framework/Security";
        private const string Foundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        /// <summary>
        /// Identifies the single item by class, per-directory service and the fixed account
        /// "paired-device"; it holds no data, so Read and Write can both build on it.
        /// </summary>
        private readonly nint query;
        private readonly nint security = NativeLibrary.Load(Security);
        private readonly nint foundation = NativeLibrary.Load(Foundation);
        /// <summary>
        /// Every CF object created through String, Dictionary or CFDataCreate goes here for release
        /// in Dispose; framework constants are not added.
        /// </summary>
        private readonly List<nint> owned = new();

        public Keychain(string service)
        {
            query = Dictionary((Constant("kSecClass"), Constant("kSecClassGenericPassword")), (Constant("kSecAttrService"), String(service)), (Constant("kSecAttrAccount"), String("paired-device")));
        }

        public byte[]? Read()
        {
            var keys = new[] { Constant("kSecClass"), Constant("kSecAttrService"), Constant("kSecAttrAccount") };
            // Copies the three identifying entries out of query and adds return-data and a match
            // limit of one, leaving query unchanged for reuse.
            var search = Dictionary(keys.Select(key => (key, CFDictionaryGetValue(query, key))).Concat(new[] { (Constant("kSecReturnData"), BoolTrue), (Constant("kSecMatchLimit"), Constant("kSecMatchLimitOne")) }).ToArray());
            var status = SecItemCopyMatching(search, out var result);
            // This one status means no item exists and becomes null; any other non-zero status, or
            // a zero result, is treated as the store being unusable.
            if (status == -25_300) return null;
            if (status != 0 || result == 0) throw new WorkerException("credential_store_unavailable");
            try
            {
                var length = CFDataGetLength(result);
                // Bounds the size before allocating, so an empty or oversized item is rejected
                // instead of being copied.
                if (length is < 1 or > 8_192) throw new WorkerException("device_denied");
                var bytes = new byte[(int)length];
                // The bytes are copied out before the finally block releases result, because the
                // pointer belongs to that object.
                Marshal.Copy(CFDataGetBytePtr(result), bytes, 0, bytes.Length);
                return bytes;
            }
            finally { CFRelease(result); }
        }

        public void Write(byte[] bytes)
        {
            var data = CFDataCreate(0, bytes, bytes.Length);
            if (data == 0) throw new WorkerException("credential_store_unavailable");
            owned.Add(data);
            var values = Dictionary((Constant("kSecValueData"), data), (Constant("kSecAttrAccessible"), Constant("kSecAttrAccessibleWhenUnlockedThisDeviceOnly")));
            // Tries to update the existing item first. If the same not-found status returns, it
            // adds a new item built from the identifying entries plus the data and accessibility,
            // so Save works both as create and as overwrite.
            var status = SecItemUpdate(query, values);
            if (status == -25_300)
            {
                var keys = new[] { Constant("kSecClass"), Constant("kSecAttrService"), Constant("kSecAttrAccount") };
                var add = Dictionary(keys.Select(key => (key, CFDictionaryGetValue(query, key))).Concat(new[] { (Constant("kSecValueData"), data), (Constant("kSecAttrAccessible"), Constant("kSecAttrAccessibleWhenUnlockedThisDeviceOnly")) }).ToArray());
                status = SecItemAdd(add, out var added);
                if (added != 0) CFRelease(added);
            }
            if (status != 0) throw new WorkerException("credential_store_unavailable");
        }

        /// <summary>
        /// Each exported symbol holds a pointer to a CF constant, so the export address is read
        /// through to get the value.
        /// </summary>
        private nint Constant(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(security, name));

        private nint BoolTrue => Marshal.ReadIntPtr(NativeLibrary.GetExport(foundation, "kCFBooleanTrue"));

        private nint String(string value)
        {
            var result = CFStringCreateWithCString(0, value, 0x0800_0100);
            if (result == 0) throw new WorkerException("credential_store_unavailable");
            owned.Add(result);
            return result;
        }

        private nint Dictionary(params (nint Key, nint Value)[] items)
        {
            var result = CFDictionaryCreate(0, items.Select(i => i.Key).ToArray(), items.Select(i => i.Value).ToArray(), items.Length, 0, 0);
            if (result == 0) throw new WorkerException("credential_store_unavailable");
            owned.Add(result);
            return result;
        }

        public void Dispose()
        {
            // Releasing in reverse order frees dictionaries before the strings and data they were
            // built from.
            for (var i = owned.Count - 1; i >= 0; i--) CFRelease(owned[i]);
            NativeLibrary.Free(security);
            NativeLibrary.Free(foundation);
        }

        [DllImport(Foundation, CharSet = CharSet.Ansi)] private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);
        [DllImport(Foundation, CharSet = CharSet.Ansi)] private static extern nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallbacks, nint valueCallbacks);
        [DllImport(Foundation)] private static extern nint CFDictionaryGetValue(nint dictionary, nint key);
        [DllImport(Foundation, CharSet = CharSet.Ansi)] private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);
        [DllImport(Foundation)] private static extern nint CFDataGetLength(nint data);
        [DllImport(Foundation)] private static extern nint CFDataGetBytePtr(nint data);
        [DllImport(Foundation)] private static extern void CFRelease(nint value);
        [DllImport(Security)] private static extern int SecItemCopyMatching(nint query, out nint result);
        [DllImport(Security)] private static extern int SecItemUpdate(nint query, nint fields);
        [DllImport(Security)] private static extern int SecItemAdd(nint query, out nint result);
    }
}
