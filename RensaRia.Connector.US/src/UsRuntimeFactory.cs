/*
 * Chooses and builds the US SDK runtime from the configured mode string, and checks whether the
 * host can run live access. The factory normalizes the mode, treats a blank value as the fail
 * mode, and maps it to one of three runtimes: one that always reports invalid and refuses
 * sessions, an in-memory fake, and a live bridge. The live configuration class reads the process
 * platform and the API and resolver DLL file versions. It then checks them in a fixed order and
 * returns the first failure as a result instead of throwing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.US;

internal static class UsRuntimeFactory
{
    /// <summary>
    /// Resolves the mode only for its side effect: an unrecognized value throws here, while blank
    /// or known values pass silently.
    /// </summary>
    public static void ValidateConfiguration(ConnectorOptions options)
    {
        ResolveMode(options.UsRuntimeMode);
    }

    public static IUsSdkRuntime Create(ConnectorOptions options)
    {
        return ResolveMode(options.UsRuntimeMode) switch
        {
            UsRuntimeMode.Fail => new PreLicenseUsSdkRuntime(options),
            UsRuntimeMode.Fake => new LocalFakeUsSdkRuntime(),
            UsRuntimeMode.Live => new BridgeUsSdkRuntime(options),
            _ => throw new InvalidOperationException("Unsupported Connector.US runtime mode.")
        };
    }

    /// <summary>
    /// Matching ignores surrounding whitespace and case, so " Live " resolves to Live. Null or
    /// whitespace yields Fail, and any other text throws with the untrimmed value quoted.
    /// </summary>
    private static UsRuntimeMode ResolveMode(string runtimeMode)
    {
        if (string.IsNullOrWhiteSpace(runtimeMode))
        {
            return UsRuntimeMode.Fail;
        }

        return runtimeMode.Trim().ToLowerInvariant() switch
        {
            "fail" => UsRuntimeMode.Fail,
            "fake" => UsRuntimeMode.Fake,
            "live" => UsRuntimeMode.Live,
            _ => throw new InvalidOperationException(
                $"Connector.US requires Connector:UsRuntimeMode to be one of 'fail', 'fake', or 'live', but found '{runtimeMode}'.")
        };
    }
}

internal sealed record UsRuntimeEnvironment(
    bool IsWindows,
    Architecture ProcessArchitecture,
    Version? ApiVersion,
    Version? ResolverVersion);

internal static class UsLiveRuntimeConfiguration
{
    public const string DefaultApiDirectory = @"C:\Program Files (x86)\Sage\Peachtree\API";
    public const string ApiAssemblyFileName = "Sage.Peachtree.API.dll";
    public const string ResolverAssemblyFileName = "Sage.Peachtree.API.Resolver.dll";

    /// <summary>
    /// A blank configured directory falls back to the default, and a non-blank value is used
    /// exactly as given, without trimming.
    /// </summary>
    public static string ResolveApiDirectory(ConnectorOptions options)
    {
        return string.IsNullOrWhiteSpace(options.Sage50UsApiDirectory)
            ? DefaultApiDirectory
            : options.Sage50UsApiDirectory;
    }

    /// <summary>
    /// The first failing check decides the code, in this order: platform, presence of both DLLs,
    /// API major/minor, full equality with the resolver version, company settings, then application
    /// id. Passing an environment skips reading the process and the file system.
    /// </summary>
    public static UsEnvironmentValidationResult Validate(
        ConnectorOptions options,
        UsRuntimeEnvironment? environment = null)
    {
        environment ??= Inspect(ResolveApiDirectory(options));
        if (!environment.IsWindows || environment.ProcessArchitecture != Architecture.X86)
        {
            return new UsEnvironmentValidationResult(
                false,
                UsFailureCode.UnsupportedRuntime,
                "Live Sage 50 US mode requires a Windows x86 process.");
        }

        if (environment.ApiVersion is null || environment.ResolverVersion is null)
        {
            return new UsEnvironmentValidationResult(
                false,
                UsFailureCode.MissingSdkRuntime,
                $"Install Sage 50 US 2026.1 with its API and resolver DLLs under '{ResolveApiDirectory(options)}'.");
        }

        if (environment.ApiVersion.Major != 2026 || environment.ApiVersion.Minor != 1)
        {
            return new UsEnvironmentValidationResult(
                false,
                UsFailureCode.UnsupportedRuntime,
                $"Sage 50 US API {environment.ApiVersion} is outside Boost's supported release, 2026.1 (SDK package 2026.0).");
        }

        // All four parts are compared, so API 2026.1.0.5 with resolver 2026.1.0.4 passes the
        // major/minor check above but fails here.
        if (environment.ApiVersion != environment.ResolverVersion)
        {
            return new UsEnvironmentValidationResult(
                false,
                UsFailureCode.UnsupportedRuntime,
                "Sage 50 US API and resolver versions disagree. Repair the Sage 50 US 2026.1 installation.");
        }

        var companyPath = options.Sage50UsCompanyPath;
        var companyName = options.SageCompanyName;
        // Either a company path or a company name is enough, and only both blank fails.
        if (string.IsNullOrWhiteSpace(companyPath) && string.IsNullOrWhiteSpace(companyName))
        {
            return new UsEnvironmentValidationResult(
                false,
                UsFailureCode.CompanyNotFound,
                "Configure Connector:Sage50UsCompanyPath or Connector:SageCompanyName.");
        }

        // A blank application id is tolerated only when the company path contains the
        // sample-company folder segment, so a configuration with only a company name needs an id.
        if (string.IsNullOrWhiteSpace(options.SageApplicationId) && !IsSampleCompanyPath(companyPath))
        {
            return new UsEnvironmentValidationResult(
                false,
                UsFailureCode.MissingApplicationId,
                "Blank SageApplicationId is allowed only for sample-company validation.");
        }

        return new UsEnvironmentValidationResult(true);
    }

    private static UsRuntimeEnvironment Inspect(string apiDirectory)
    {
        var apiPath = Path.Combine(apiDirectory, ApiAssemblyFileName);
        var resolverPath = Path.Combine(apiDirectory, ResolverAssemblyFileName);
        return new UsRuntimeEnvironment(
            OperatingSystem.IsWindows(),
            RuntimeInformation.ProcessArchitecture,
            ReadVersion(apiPath),
            ReadVersion(resolverPath));
    }

    /// <summary>
    /// Reads the file version resource, not the assembly version. A missing file gives null, which
    /// Validate reports as a missing runtime.
    /// </summary>
    private static Version? ReadVersion(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var info = FileVersionInfo.GetVersionInfo(path);
        return new Version(
            info.FileMajorPart,
            info.FileMinorPart,
            info.FileBuildPart,
            info.FilePrivatePart);
    }

    /// <summary>
    /// This is a plain substring test with backslash separators, so \Company\Sample\ anywhere in
    /// the path matches in any case, while a path ending in \Sample with no trailing separator does
    /// not.
    /// </summary>
    public static bool IsSampleCompanyPath(string? companyPath)
    {
        return !string.IsNullOrWhiteSpace(companyPath) &&
            companyPath.Contains(@"\Company\Sample\", StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed class PreLicenseUsSdkRuntime(ConnectorOptions options) : IUsSdkRuntime
{
    /// <summary>
    /// Every branch returns an invalid result, and the checks only pick which failure code is
    /// reported, with the application id checked before the platform.
    /// </summary>
    public UsEnvironmentValidationResult ValidateEnvironment()
    {
        // Missing application identity is a tenant/configuration fact; keep
        // it separate from host, architecture, and install-location state.
        if (string.IsNullOrWhiteSpace(options.SageApplicationId))
        {
            return new UsEnvironmentValidationResult(
                IsValid: false,
                FailureCode: UsFailureCode.MissingApplicationId);
        }

        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X86)
        {
            return new UsEnvironmentValidationResult(
                IsValid: false,
                FailureCode: UsFailureCode.UnsupportedRuntime);
        }

        return new UsEnvironmentValidationResult(
            IsValid: false,
            FailureCode: UsFailureCode.MissingSdkRuntime,
            Detail: "Live Sage 50 US access is disabled. Set Connector:UsRuntimeMode to 'live' after installing Sage 50 US 2026.1.");
    }

    /// <summary>
    /// No session is ever available in this mode, and the exception carries no detail text.
    /// </summary>
    public IUsSdkSession CreateSession(CancellationToken cancellationToken)
    {
        throw new UsConnectorException(UsFailureCode.MissingSdkRuntime, null);
    }
}

internal sealed class LocalFakeUsSdkRuntime : IUsSdkRuntime
{
    /// <summary>
    /// There is one store per runtime instance, and it is handed to every session this runtime
    /// creates, so those sessions share the same store.
    /// </summary>
    private readonly LocalFakeUsStore _store = new();

    public UsEnvironmentValidationResult ValidateEnvironment()
    {
        return new UsEnvironmentValidationResult(IsValid: true);
    }

    public IUsSdkSession CreateSession(CancellationToken cancellationToken)
    {
        return new LocalFakeUsSdkSession(_store);
    }
}

/// <summary>
/// Only IsValid is required, and a passing result leaves the code and the detail null.
/// </summary>
internal sealed record UsEnvironmentValidationResult(
    bool IsValid,
    UsFailureCode? FailureCode = null,
    string? Detail = null);

internal sealed record UsAddress(
    string? Line1,
    string? Line2,
    string? Line3,
    string? Line4,
    string? Line5,
    string? Postcode);
