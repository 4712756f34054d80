/*
 * Stores the account session on disk, encrypted with Windows data protection, and reads it back.
 * ReadAsync returns null for a missing or empty file, rejects oversized files before decrypting,
 * and clears the decrypted bytes after deserializing. WriteAsync and ClearAsync both go through
 * ReplaceAsync, which writes to a temporary file and moves it over the session file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EvriTor.Core.Accounts;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;

namespace EvriTor.App;

/// <summary>
/// Encrypts the long-lived refresh token at rest for the current Windows user.
/// Empty or missing data means signed out; corrupt data fails visibly without deleting it.
/// </summary>
internal sealed class ProtectedAccountSessionStore(string directory) : IAccountSessionStore
{
    private string SessionFile => Path.Combine(directory, "account.session");

    public async Task<AccountSession?> ReadAsync()
    {
        if (!File.Exists(SessionFile)) return null;
        FileInfo info = new(SessionFile);
        if (info.Length == 0) return null;
        // Files over 32 KiB are rejected before decryption is attempted.
        if (info.Length > 32 * 1024) throw new InvalidDataException("Invalid saved session.");
        var encrypted = CryptographicBuffer.CreateFromByteArray(await File.ReadAllBytesAsync(SessionFile));
        // The parameterless provider is enough for unprotecting, because the protected data
        // carries its own descriptor.
        IBuffer clear = await new DataProtectionProvider().UnprotectAsync(encrypted);
        CryptographicBuffer.CopyToByteArray(clear, out byte[] bytes);
        try { return JsonSerializer.Deserialize<AccountSession>(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public async Task WriteAsync(AccountSession session)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(session);
        try
        {
            // "LOCAL=user" ties decryption to the current Windows user on this machine.
            IBuffer encrypted = await new DataProtectionProvider("LOCAL=user").ProtectAsync(CryptographicBuffer.CreateFromByteArray(bytes));
            CryptographicBuffer.CopyToByteArray(encrypted, out byte[] encryptedBytes);
            await ReplaceAsync(encryptedBytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// An empty file is what ReadAsync treats as signed out.
    /// </summary>
    public Task ClearAsync() => ReplaceAsync(Array.Empty<byte>());

    private async Task ReplaceAsync(byte[] bytes)
    {
        Directory.CreateDirectory(directory);
        // The GUID suffix keeps concurrent writers from sharing a temporary file, and CreateNew
        // fails rather than reusing one.
        string temporary = SessionFile + "." + Guid.NewGuid().ToString("N");
        try
        {
            await using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(bytes);
                stream.Flush(flushToDisk: true);
            }
            // Replacing by move means readers see either the whole old file or the whole new one;
            // flushing first puts the new bytes on disk before the swap.
            File.Move(temporary, SessionFile, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
