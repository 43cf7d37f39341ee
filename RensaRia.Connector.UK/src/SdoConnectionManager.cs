/*
 * Owns one Sage Data Objects engine and at most one connected workspace, both created lazily and
 * handed to callers under a lock. UseWorkspace and Reconnect both go through
 * EnsureConnectedWorkspace. That method validates configuration, creates the engine from the
 * discovered installation on first use, then adds and connects a workspace. A COM or cast failure
 * inside a caller's action drops the cached workspace, so the next call reconnects. Dispose
 * releases the workspace first, then the engine.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.UK;

public sealed class SdoConnectionManager(
    ILogger<SdoConnectionManager> logger,
    ConnectorOptions options) : ISdoConnectionManager, IDisposable
{
    private readonly ILogger<SdoConnectionManager> _logger = logger;
    private readonly ConnectorOptions _options = options;
    /// <summary>
    /// Every public member takes this lock, so only one caller uses the engine or workspace at a
    /// time.
    /// </summary>
    private readonly object _sync = new();
    private object? _sageSdk;
    private object? _workspace;
    private bool _disposed;

    /// <summary>
    /// Accepts an already created engine object; because _sageSdk is then non-null,
    /// EnsureConnectedWorkspace never calls CreateEngine or installation discovery.
    /// </summary>
    internal SdoConnectionManager(
        ILogger<SdoConnectionManager> logger,
        ConnectorOptions options,
        object engine)
        : this(logger, options)
    {
        _sageSdk = engine;
    }

    public T UseWorkspace<T>(Func<object, T> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        lock (_sync)
        {
            ThrowIfDisposed();
            var workspace = EnsureConnectedWorkspace();
            try
            {
                // The action runs while the lock is held, so other callers wait until it returns.
                return action(workspace);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The workspace may be unusable after a COM error, so it is disconnected and
                // released before rethrowing; the next call connects a fresh one.
                ResetWorkspace();
                throw;
            }
            catch (InvalidCastException)
            {
                ResetWorkspace();
                throw;
            }
        }
    }

    public void Reconnect()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // The cached workspace must be dropped first, or EnsureConnectedWorkspace would just
            // return it; the engine is kept and reused.
            ResetWorkspace();
            EnsureConnectedWorkspace();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // The workspace is disconnected and released before the engine that created it.
            ResetWorkspace();
            SdoComObject.Release(ref _sageSdk);
            _disposed = true;
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private void ValidateConfiguration()
    {
        if (string.IsNullOrWhiteSpace(_options.SageDataPath))
        {
            throw new InvalidOperationException("Connector:SageDataPath is required for the UK Sage adapter.");
        }

        // Trailing separators are trimmed so that, for example, C:\Data\ACCDATA\ still yields
        // ACCDATA as the last path segment.
        var dataPath = _options.SageDataPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!string.Equals(Path.GetFileName(dataPath), "ACCDATA", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Connector:SageDataPath must point to the Sage ACCDATA directory.");
        }

        if (!Directory.Exists(_options.SageDataPath))
        {
            throw new InvalidOperationException($"Connector:SageDataPath does not exist: {_options.SageDataPath}");
        }

        if (string.IsNullOrWhiteSpace(_options.SageApplicationName))
        {
            throw new InvalidOperationException("Connector:SageApplicationName is required for the UK Sage adapter.");
        }
    }

    private object EnsureConnectedWorkspace()
    {
        // Validation runs on every call, even when a workspace is cached, so a removed data folder
        // raises an error before the cached workspace is returned.
        ValidateConfiguration();

        if (_workspace is not null)
        {
            return _workspace;
        }

        _sageSdk ??= CreateEngine();

        object? workspaces = null;
        object? workspace = null;

        try
        {
            dynamic engine = _sageSdk;
            workspaces = engine.Workspaces;
            if (workspaces is null)
            {
                throw new InvalidOperationException(
                    "Sage SDO did not provide workspaces. Open Sage 50 UK and complete activation with your trial serial number and activation key, then retry.");
            }

            // The configured application name is passed both here and to Connect below.
            workspace = ((dynamic)workspaces).Add(_options.SageApplicationName);
            if (workspace is null)
            {
                throw new InvalidOperationException("Sage SDO could not create a workspace. Check Sage activation and close any open Sage registration dialogs.");
            }

            bool connected;
            try
            {
                connected = ((dynamic)workspace).Connect(
                    _options.SageDataPath,
                    _options.SageUsername,
                    _options.SagePassword,
                    _options.SageApplicationName);
            }
            catch (NullReferenceException ex)
            {
                throw new InvalidOperationException(
                    "Sage SDO could not connect. Open Sage 50 UK and complete activation with your trial serial number and activation key, then retry. If already activated, check the company folder and Sage user access.",
                    ex);
            }

            if (!connected)
            {
                throw new InvalidOperationException(
                    "Sage SDO rejected the connection. Check the company folder, Sage username, password and licence.");
            }

            _workspace = workspace;
            _logger.LogInformation("Connected to Sage 50 UK SDO workspace at {SageDataPath}", _options.SageDataPath);
            return _workspace;
        }
        catch
        {
            if (workspace is not null)
            {
                ReleaseWorkspace(workspace);
            }

            throw;
        }
        finally
        {
            // The Workspaces collection wrapper is released whether or not the connection
            // succeeded; only the workspace itself is cached.
            SdoComObject.Release(ref workspaces);
        }
    }

    private object CreateEngine()
    {
        // The selected installation must match the process architecture and the optional
        // configured major version; its ProgId is the COM class activated below.
        var detection = SdoInstallationDiscovery.Detect();
        var installation = SdoInstallationDiscovery.Select(
            detection,
            RuntimeInformation.ProcessArchitecture,
            _options.SageSdoMajorVersion);

        var type = Type.GetTypeFromProgID(installation.ProgId);
        if (type is null)
        {
            throw new InvalidOperationException("Sage Data Objects is not registered. Ensure Sage 50 Accounts UK is installed and the connector runs as x86.");
        }

        return Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Failed to create the Sage Data Objects engine.");
    }

    private void ResetWorkspace()
    {
        if (_workspace is not null)
        {
            ReleaseWorkspace(_workspace);
            _workspace = null;
        }
    }

    /// <summary>
    /// Disconnect errors are swallowed so the wrapper is still released. This is used both for the
    /// cached workspace and for one that failed to connect.
    /// </summary>
    private static void ReleaseWorkspace(object workspace)
    {
        try
        {
            dynamic w = workspace;
            w.Disconnect();
        }
        catch
        {
            // Disconnect failures should not block cleanup.
        }

        object? releasedWorkspace = workspace;
        SdoComObject.Release(ref releasedWorkspace);
    }
}
