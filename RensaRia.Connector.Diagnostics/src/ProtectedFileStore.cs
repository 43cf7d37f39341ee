/*
 * Persists one JSON value per file, encrypted with Windows DPAPI for the current user. Read
 * returns default when the file is absent, Write replaces the file through a temporary copy, and
 * Delete removes it. Expected I/O, access and decryption failures are rethrown as
 * LocalStorageException, and the plaintext buffers are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Deriving from IOException lets callers that already catch IOException also handle storage
/// failures.
/// </summary>
internal sealed class LocalStorageException : IOException
{
    public LocalStorageException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

internal sealed class ProtectedFileStore
{
    private readonly string _path;

    public ProtectedFileStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Data protected under another Windows user, or a damaged file, fails to decrypt and surfaces
    /// as LocalStorageException rather than as a default value.
    /// </summary>
    public T? Read<T>()
    {
        if (!File.Exists(_path))
        {
            return default;
        }
        byte[] plain;
        try
        {
            plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new LocalStorageException("Saved connector data could not be read.", exception);
        }
        try
        {
            return JsonSerializer.Deserialize<T>(plain, Program.JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new LocalStorageException("Saved connector data could not be read.", exception);
        }
        finally
        {
            // The decrypted JSON buffer is cleared once deserialization finishes or fails.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Serialization errors are not wrapped and propagate unchanged; only file and protection
    /// errors become LocalStorageException.
    /// </summary>
    public void Write<T>(T value)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, Program.JsonOptions);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var protectedData = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            // Writing to a sibling file and flushing to disk first means the real path is only
            // ever replaced by a complete encrypted file.
            var temporaryPath = _path + ".tmp";
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4_096, FileOptions.WriteThrough))
            {
                stream.Write(protectedData);
                stream.Flush(true);
            }
            // Overwrite is true so an existing saved file is replaced in one move.
            File.Move(temporaryPath, _path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new LocalStorageException("Connector data could not be saved. Check disk space and Windows profile access.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Delete()
    {
        try
        {
            // File.Delete does not throw when the file is already absent, so deleting twice is
            // harmless.
            File.Delete(_path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new LocalStorageException("Saved connector data could not be removed.", exception);
        }
    }
}
