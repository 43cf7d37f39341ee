/*
 * Runs each request by starting the bridge executable as a child process, writing one JSON request
 * to its standard input and reading one JSON envelope from its standard output. The runtime checks
 * configuration and the bridge path before handing out a session. Every session method builds a
 * UsBridgeCommandDto, passes it through ExecuteBridge and deserializes the returned payload into
 * its result type. Sessions keep only the options and the bridge path, so each call starts a fresh
 * process and no state is shared between calls. Write operations are handled more strictly: an
 * unclear ending is reported as OutcomeUnknown instead of a plain failure.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.US;

internal sealed class BridgeUsSdkRuntime : IUsSdkRuntime
{
    /// <summary>
    /// Web defaults write camelCase property names. The two converters decide how the operation and
    /// resource enums appear on the wire. Every serialize and deserialize call in this file uses
    /// these options, so requests and payloads agree on that format.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new WireEnumConverter<UsBridgeOperation>(),
            new WireEnumConverter<UsResource>()
        }
    };
    private readonly ConnectorOptions _options;

    public BridgeUsSdkRuntime(ConnectorOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Configuration rules are checked first, and a failed result is returned unchanged. Only after
    /// that is the executable looked up on disk, so a bad configuration is never reported as a
    /// missing bridge.
    /// </summary>
    public UsEnvironmentValidationResult ValidateEnvironment()
    {
        var validation = UsLiveRuntimeConfiguration.Validate(_options);
        if (!validation.IsValid)
        {
            return validation;
        }

        var bridgePath = ResolveBridgePath(_options);
        if (!File.Exists(bridgePath))
        {
            return new UsEnvironmentValidationResult(
                false,
                UsFailureCode.MissingSdkRuntime,
                "Sage 50 US bridge executable was not found: " + bridgePath);
        }

        return new UsEnvironmentValidationResult(true);
    }

    /// <summary>
    /// Validation runs again on every call, so a bridge removed after startup is caught here. A
    /// failed result without a code is raised as MissingSdkRuntime.
    /// </summary>
    public IUsSdkSession CreateSession(CancellationToken cancellationToken)
    {
        var validation = ValidateEnvironment();
        if (!validation.IsValid)
        {
            throw new UsConnectorException(validation.FailureCode ?? UsFailureCode.MissingSdkRuntime, validation.Detail);
        }

        return new BridgeUsSdkSession(_options, ResolveBridgePath(_options));
    }

    /// <summary>
    /// A non-blank configured path wins. Otherwise the executable is expected in
    /// AppContext.BaseDirectory, next to the running application.
    /// </summary>
    private static string ResolveBridgePath(ConnectorOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.Sage50UsBridgePath))
        {
            return options.Sage50UsBridgePath;
        }

        return Path.Combine(AppContext.BaseDirectory, "Connector.US.Bridge.exe");
    }

    /// <summary>
    /// Holds no process or handle between calls. Each method sends one command through
    /// ExecuteBridge, which starts, waits for and disposes its own bridge process.
    /// </summary>
    internal sealed class BridgeUsSdkSession : IUsSdkSession, IUsResourceSession
    {
        private readonly ConnectorOptions _options;
        private readonly string _bridgePath;

        public BridgeUsSdkSession(ConnectorOptions options, string bridgePath)
        {
            _options = options;
            _bridgePath = bridgePath;
        }

        public JsonElement GetInfo(CancellationToken cancellationToken)
        {
            return ExecuteBridge(new UsBridgeCommandDto(UsBridgeOperation.InfoGet), cancellationToken);
        }

        /// <summary>
        /// The snapshot operation is the only one whose output goes through the byte-limited reader
        /// in ExecuteBridgeAsync.
        /// </summary>
        public JsonElement ReadSnapshotRecords(UsSnapshotRequestDto request)
        {
            var command = new UsBridgeCommandDto(
                UsBridgeOperation.UsSnapshot,
                Payload: JsonSerializer.SerializeToElement(new UsBridgeSnapshotRequestDto(request.Resource), SerializerOptions));
            return ExecuteBridge(command, request.CancellationToken);
        }

        public JsonElement ExecuteResource(UsResourceExecutionDto request, CancellationToken cancellationToken)
        {
            // Only the five known actions map to bridge operations. Any other value throws before
            // a process is started.
            var operation = request.Action switch
            {
                UsAction.List => UsBridgeOperation.UsList,
                UsAction.Get => UsBridgeOperation.UsGet,
                UsAction.Create => UsBridgeOperation.UsCreate,
                UsAction.Update => UsBridgeOperation.UsUpdate,
                UsAction.Delete => UsBridgeOperation.UsDelete,
                _ => throw new ArgumentOutOfRangeException(nameof(request))
            };
            var command = new UsBridgeCommandDto(
                operation,
                Payload: JsonSerializer.SerializeToElement(request.Command, SerializerOptions));
            return ExecuteBridge(command, cancellationToken);
        }

        public UsCompany GetCompany(CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(new UsBridgeCommandDto(UsBridgeOperation.CompanyGet), cancellationToken);
            return DeserializeCompanyPayload(payload);
        }

        public IReadOnlyList<UsCustomer> ListCustomers(int? limit, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(new UsBridgeCommandDto(UsBridgeOperation.CustomersList, Limit: limit), cancellationToken);
            // GetProperty throws KeyNotFoundException when the payload has no customers property.
            // A JSON null there becomes an empty list.
            return JsonSerializer.Deserialize<List<UsCustomer>>(payload.GetProperty("customers"), SerializerOptions)
                   ?? [];
        }

        public UsCustomer? GetCustomer(string id, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(
                new UsBridgeCommandDto(
                    UsBridgeOperation.CustomerGet,
                    Payload: JsonSerializer.SerializeToElement(new UsBridgeIdDto(id), SerializerOptions)),
                cancellationToken);
            // A JSON null payload deserializes to null, which is passed on as no customer found.
            return JsonSerializer.Deserialize<UsCustomer>(payload, SerializerOptions);
        }

        public UsCustomerCreateResult CreateCustomer(UsCustomerCreateRequest request, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(
                new UsBridgeCommandDto(
                    UsBridgeOperation.CustomerCreate,
                    Payload: JsonSerializer.SerializeToElement(request, SerializerOptions)),
                cancellationToken);
            return DeserializeCustomerCreatePayload(payload);
        }

        public IReadOnlyList<UsItem> ListItems(int? limit, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(new UsBridgeCommandDto(UsBridgeOperation.ItemsList, Limit: limit), cancellationToken);
            // Same shape as ListCustomers, but reads the items property.
            return JsonSerializer.Deserialize<List<UsItem>>(payload.GetProperty("items"), SerializerOptions) ?? [];
        }

        public UsItem? GetItem(string id, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(
                new UsBridgeCommandDto(UsBridgeOperation.ItemGet, Payload: JsonSerializer.SerializeToElement(new UsBridgeIdDto(id), SerializerOptions)),
                cancellationToken);
            return JsonSerializer.Deserialize<UsItem>(payload, SerializerOptions);
        }

        public UsInvoiceListResult ListInvoices(int? limit, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(new UsBridgeCommandDto(UsBridgeOperation.InvoicesList, Limit: limit), cancellationToken);
            // A JSON null payload yields a result carrying one failed SalesInvoice diagnostic and
            // no invoices, instead of an exception.
            return JsonSerializer.Deserialize<UsInvoiceListResult>(payload, SerializerOptions)
                   ?? new UsInvoiceListResult("SalesInvoice", [new UsRuntimeDiagnostic("SalesInvoice", false, "Bridge returned an empty invoice payload.")], []);
        }

        public UsInvoiceGetResult GetInvoice(string id, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(
                new UsBridgeCommandDto(UsBridgeOperation.InvoiceGet, Payload: JsonSerializer.SerializeToElement(new UsBridgeIdDto(id), SerializerOptions)),
                cancellationToken);
            return JsonSerializer.Deserialize<UsInvoiceGetResult>(payload, SerializerOptions);
        }

        public UsInvoiceCreateResult CreateInvoice(UsInvoiceCreateRequest request, CancellationToken cancellationToken)
        {
            var payload = ExecuteBridge(
                new UsBridgeCommandDto(
                    UsBridgeOperation.InvoiceCreate,
                    Payload: JsonSerializer.SerializeToElement(request, SerializerOptions)),
                cancellationToken);
            return JsonSerializer.Deserialize<UsInvoiceCreateResult>(payload, SerializerOptions)
                   ?? throw new UsConnectorException(UsFailureCode.InvoiceSaveFailed, "Bridge returned an empty invoice create payload.");
        }

        /// <summary>
        /// Empty because the session owns nothing. Each bridge process is disposed inside
        /// ExecuteBridgeAsync.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Blocks the calling thread until the async call finishes, so the synchronous session
        /// interface can be served. GetAwaiter().GetResult() rethrows the original exception
        /// instead of wrapping it in an AggregateException.
        /// </summary>
        private JsonElement ExecuteBridge(UsBridgeCommandDto command, CancellationToken cancellationToken)
        {
            return ExecuteBridgeAsync(command, cancellationToken).GetAwaiter().GetResult();
        }

        private async Task<JsonElement> ExecuteBridgeAsync(
            UsBridgeCommandDto command,
            CancellationToken cancellationToken)
        {
            // A caller that has already cancelled gets OperationCanceledException before any
            // process is started.
            cancellationToken.ThrowIfCancellationRequested();
            // The generic create, update and delete operations and the customer and invoice
            // creates count as writes here. For these, a missing or unclear answer becomes
            // OutcomeUnknown, because the company file may already have changed.
            var mutation = command.Operation is UsBridgeOperation.UsCreate
                or UsBridgeOperation.UsUpdate
                or UsBridgeOperation.UsDelete
                or UsBridgeOperation.CustomerCreate
                or UsBridgeOperation.InvoiceCreate;
            var requestJson = CreateBridgeRequestJson(_options, command);
            // The linked source fires when the caller cancels or after 60 seconds. The catch
            // clauses below tell the two apart by checking the caller's own token.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(60));
            var token = deadline.Token;
            var startInfo = new ProcessStartInfo
            {
                FileName = _bridgePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = new Process { StartInfo = startInfo };
            // Records whether the process was launched. A write that failed before launch cannot
            // have changed anything, so it skips the OutcomeUnknown conversion.
            var started = false;
            string output;
            try
            {
                process.Start();
                started = true;
                // Both output streams start draining before any input is written. This way the
                // bridge cannot stall on a full stdout or stderr pipe while this side is still
                // writing or waiting.
                var outputTask = command.Operation == UsBridgeOperation.UsSnapshot
                    ? ReadSnapshotOutputAsync(process.StandardOutput, token)
                    : process.StandardOutput.ReadToEndAsync(token);
                var errorTask = process.StandardError.ReadToEndAsync(token);
                // UTF-8 without a BOM; closing stdin marks the end of the request for the bridge.
                using (var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                {
                    await input.WriteAsync(requestJson.AsMemory(), token).ConfigureAwait(false);
                }
                // Output is awaited before the exit, because a process blocked on a full stdout
                // pipe would never exit.
                output = await outputTask.ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                var error = await errorTask.ConfigureAwait(false);

                // Blank stdout counts as a failure. Any stderr text becomes the message.
                if (string.IsNullOrWhiteSpace(output))
                {
                    throw new UsConnectorException(
                        mutation ? UsFailureCode.OutcomeUnknown : UsFailureCode.MissingSdkRuntime,
                        string.IsNullOrWhiteSpace(error) ? "Sage 50 US bridge returned no output." : error);
                }
            }
            catch (Exception) when (mutation && started)
            {
                // For a write that was launched, every exception from the try block becomes
                // OutcomeUnknown, because the bridge may already have saved. This includes the
                // blank-output exception above, the deadline and caller cancellation.
                throw new UsConnectorException(
                    UsFailureCode.OutcomeUnknown,
                    "The SDK process ended without a confirmed result. Reconcile the record before another write.");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // For reads, an OperationCanceledException while the caller's token is not
                // cancelled means the 60 second deadline fired. Caller cancellation itself passes
                // through unchanged.
                throw new UsConnectorException(
                    UsFailureCode.RuntimeTimeout,
                    "Sage 50 US did not respond within 60 seconds. Check Sage access approval and company locks, then retry.");
            }
            finally
            {
                // Guard against the subprocess exiting between HasExited and here.
                try
                {
                    // Runs after success, failure or timeout alike. A bridge still running, for
                    // example after the deadline fired mid-read, is killed together with any
                    // children and awaited before the process object is disposed.
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            JsonDocument document;
            try
            {
                // For reads, malformed JSON escapes as JsonException. Only writes convert it to
                // OutcomeUnknown.
                document = JsonDocument.Parse(output);
            }
            catch (JsonException) when (mutation)
            {
                throw new UsConnectorException(
                    UsFailureCode.OutcomeUnknown,
                    "The SDK process returned an invalid result. Reconcile the record before another write.");
            }

            using (document)
            {
                var root = document.RootElement;
                // The envelope must be an object with a boolean success, and a successful envelope
                // must also carry payload. Both {"success":"true"} and {"success":true} with no
                // payload are rejected here.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("success", out var successElement) ||
                    successElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
                    (successElement.GetBoolean() && !root.TryGetProperty("payload", out _)))
                {
                    throw new UsConnectorException(
                        mutation ? UsFailureCode.OutcomeUnknown : UsFailureCode.MissingSdkRuntime,
                        "SDK process returned an incomplete result.");
                }
                var success = successElement.GetBoolean();
                if (!success)
                {
                    // ReadString returns null when error, or its code, is missing or JSON null.
                    var code = ReadString(root, "error", "code");
                    var message = ReadString(root, "error", "message") ?? "Sage 50 US bridge operation failed.";
                    // A null code, or a code that neither parses as a UsFailureCode nor is mapped,
                    // gives no sign of whether the write happened. So it is reported as
                    // OutcomeUnknown instead of being mapped.
                    if (mutation && !Enum.TryParse<UsFailureCode>(code, out _) && MapBridgeError(code) == UsFailureCode.MissingSdkRuntime)
                    {
                        throw new UsConnectorException(
                            UsFailureCode.OutcomeUnknown,
                            "The SDK process returned an unrecognized failure. Reconcile the record before another write.");
                    }

                    // Worked case: a write failing with code "MissingSdkRuntime" parses as an enum
                    // name, so it skips the branch above and maps through the default arm to
                    // MissingSdkRuntime. A read with an unlisted code such as "Foo" also becomes
                    // MissingSdkRuntime, carrying the bridge's message.
                    throw new UsConnectorException(MapBridgeError(code), message);
                }

                // A successful write must return an object as its payload. Null, an array or a
                // scalar leaves the saved record unconfirmed.
                if (mutation && root.GetProperty("payload").ValueKind != JsonValueKind.Object)
                {
                    throw new UsConnectorException(
                        UsFailureCode.OutcomeUnknown,
                        "The SDK process returned no record confirmation. Reconcile the record before another write.");
                }

                // Cloned because the document is disposed when this block ends, and elements of a
                // disposed document can no longer be read.
                return root.GetProperty("payload").Clone();
            }
        }

        private static async Task<string> ReadSnapshotOutputAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            // 32 MiB is 33,554,432 bytes. A total of exactly that is accepted, and one byte more
            // throws InvalidDataException. That exception reaches the caller after the finally
            // block kills the bridge.
            const long maximumBytes = 32L * 1024 * 1024;
            using var output = new MemoryStream();
            var buffer = new byte[8192];
            int bytesRead;
            // Reads raw bytes from the base stream. This works because the StreamReader has not
            // buffered anything yet. Counting happens before decoding, so the limit is in bytes,
            // not characters.
            while ((bytesRead = await reader.BaseStream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) != 0)
            {
                if (output.Length + bytesRead > maximumBytes)
                {
                    throw new InvalidDataException("Sage snapshot output exceeds the 32 MiB limit.");
                }

                output.Write(buffer, 0, bytesRead);
            }

            output.Position = 0;
            // Nothing was read through the original reader, so its current encoding is still the
            // UTF-8 set in startInfo.
            using var boundedReader = new StreamReader(output, reader.CurrentEncoding);
            return await boundedReader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Attaches the connection settings from options to every command. A null application id,
        /// company path or company name is sent as an empty string, while the API directory comes
        /// from UsLiveRuntimeConfiguration.
        /// </summary>
        internal static string CreateBridgeRequestJson(ConnectorOptions options, UsBridgeCommandDto command)
        {
            var request = new UsBridgeRequestDto(
                command.Operation,
                command.Limit,
                options.SageApplicationId ?? string.Empty,
                options.Sage50UsCompanyPath ?? string.Empty,
                options.SageCompanyName ?? string.Empty,
                UsLiveRuntimeConfiguration.ResolveApiDirectory(options),
                Payload: command.Payload);
            return JsonSerializer.Serialize(request, SerializerOptions);
        }

        /// <summary>
        /// A JSON null payload yields a placeholder company whose only non-null value is "us".
        /// </summary>
        internal static UsCompany DeserializeCompanyPayload(JsonElement payload)
        {
            return JsonSerializer.Deserialize<UsCompany>(payload, SerializerOptions)
                   ?? new UsCompany(null, null, "us", null, null, null, null);
        }

        /// <summary>
        /// A JSON null payload throws CustomerSaveFailed instead of returning null.
        /// </summary>
        internal static UsCustomerCreateResult DeserializeCustomerCreatePayload(JsonElement payload)
        {
            return JsonSerializer.Deserialize<UsCustomerCreateResult>(payload, SerializerOptions)
                   ?? throw new UsConnectorException(UsFailureCode.CustomerSaveFailed, "Bridge returned an empty customer create payload.");
        }

        /// <summary>
        /// Reads root.objectName.propertyName as a string. A missing object, a missing property or
        /// a JSON null gives null, while a non-string value makes GetString throw.
        /// </summary>
        private static string? ReadString(JsonElement root, string objectName, string propertyName)
        {
            if (!root.TryGetProperty(objectName, out var value) || !value.TryGetProperty(propertyName, out var element))
            {
                return null;
            }

            return element.ValueKind == JsonValueKind.Null ? null : element.GetString();
        }

        /// <summary>
        /// Exposes the private mapping to other code in the assembly without changing it.
        /// </summary>
        internal static UsFailureCode MapBridgeErrorForTest(string? code)
        {
            return MapBridgeError(code);
        }

        /// <summary>
        /// Bridge codes map one to one, except CustomerAlreadyExists and InvalidCustomerData, which
        /// fold into CustomerSaveFailed. Null and any unlisted code, such as "Timeout", fall to
        /// MissingSdkRuntime.
        /// </summary>
        private static UsFailureCode MapBridgeError(string? code)
        {
            return code switch
            {
                "UnsupportedRuntime" => UsFailureCode.UnsupportedRuntime,
                "CompanyNotFound" => UsFailureCode.CompanyNotFound,
                "AmbiguousCompanyMatch" => UsFailureCode.AmbiguousCompanyMatch,
                "AuthorizationPending" => UsFailureCode.AuthorizationPending,
                "AuthorizationDenied" => UsFailureCode.AuthorizationDenied,
                "CompanyLocked" => UsFailureCode.CompanyLocked,
                "CustomerNotFound" => UsFailureCode.CustomerNotFound,
                "ResourceNotFound" => UsFailureCode.ResourceNotFound,
                "InvalidResourceData" => UsFailureCode.InvalidResourceData,
                "ResourceExists" => UsFailureCode.ResourceExists,
                "ReadOnlyResource" => UsFailureCode.ReadOnlyResource,
                "SaveNotAllowed" => UsFailureCode.SaveNotAllowed,
                "DeleteNotAllowed" => UsFailureCode.DeleteNotAllowed,
                "OutcomeUnknown" => UsFailureCode.OutcomeUnknown,
                "CustomerSaveFailed" => UsFailureCode.CustomerSaveFailed,
                "CustomerAlreadyExists" => UsFailureCode.CustomerSaveFailed,
                "InvalidCustomerData" => UsFailureCode.CustomerSaveFailed,
                "InvoiceSaveFailed" => UsFailureCode.InvoiceSaveFailed,
                _ => UsFailureCode.MissingSdkRuntime
            };
        }
    }
}
