/*
 * Bridges JSON requests to the Sage 50 US SDK through reflection. Payload helpers read values out
 * of the deserialized request, and address and reference helpers copy data between SDK objects and
 * plain dictionaries. The resource path validates a command, loads or creates an SDK record,
 * writes fields recursively and projects records back into JSON-ready dictionaries and lists.
 * ExecuteResource and ReadSnapshotRecords both call PublicApi first, so a call against any SDK
 * version other than 2026.1 fails before any record is touched. The ResourceManifest definitions
 * decide which resources, factories, operations, required fields and line types a command may use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        /// <summary>
        /// Writes a dictionary shaped like ReadAddress's output onto the customer's bill-to
        /// contact. It prefers the contact's Address object, falls back to the contact itself, and
        /// does nothing when the dictionary or the contact is missing. Absent keys give null, which
        /// TrySet skips, so a partial address updates only the lines it carries; line3 maps to
        /// City, line4 to State and line5 to Country.
        /// </summary>
        private static void SetCustomerAddress(object customer, Dictionary<string, object> address)
        {
            if (address == null)
            {
                return;
            }

            var contact = ReadProperty(customer, "BillToContact");
            object target = null;
            if (contact != null)
            {
                target = ReadProperty(contact, "Address");
            }
            if (target == null)
            {
                target = contact;
            }
            if (target == null)
            {
                return;
            }
            TrySet(target, "Address1", ReadDictionaryString(address, "line1"));
            TrySet(target, "Address2", ReadDictionaryString(address, "line2"));
            TrySet(target, "City", ReadDictionaryString(address, "line3"));
            TrySet(target, "State", ReadDictionaryString(address, "line4"));
            TrySet(target, "Zip", ReadDictionaryString(address, "postcode"));
            TrySet(target, "Country", ReadDictionaryString(address, "line5"));
        }

        /// <summary>
        /// Builds an anonymous address from an SDK entity. It looks first at the named contact's
        /// Address, then the contact, then the source itself. Each line tries several property
        /// names in order, so one reader serves targets that use any of these names; e.g. a target
        /// with no Address1 but AddressLine1 = "12 Main St" yields line1 = "12 Main St".
        /// </summary>
        private static object ReadAddress(object source, string contactPropertyName)
        {
            var contact = ReadProperty(source, contactPropertyName);

            object target = null;
            if (contact != null)
            {
                target = ReadProperty(contact, "Address");
            }
            if (target == null)
            {
                // Unlike SetCustomerAddress, which stops when the contact is missing, this falls
                // back to reading the source entity itself.
                target = contact ?? source;
            }
            return new
            {
                line1 = ReadString(target, "Address1") ?? ReadString(target, "AddressLine1") ?? ReadString(target, "Line1"),
                line2 = ReadString(target, "Address2") ?? ReadString(target, "AddressLine2") ?? ReadString(target, "Line2"),
                line3 = ReadString(target, "City"),
                line4 = ReadString(target, "State"),
                line5 = ReadString(target, "Country"),
                postcode = ReadString(target, "Zip") ?? ReadString(target, "PostalCode")
            };
        }

        private static string ReadReference(object entity)
        {
            // The order matters: a record with both a ReferenceNumber and an InvoiceNumber reports
            // the ReferenceNumber, and the Key reference and ID are consulted only when none of
            // the three number properties gives a non-null string.
            return ReadString(entity, "ReferenceNumber") ?? ReadString(entity, "InvoiceNumber")
                   ?? ReadString(entity, "CustomerPurchaseOrderNumber")
                   ?? ReadReferenceId(ReadProperty(entity, "Key")) ?? ReadString(entity, "ID");
        }

        private static string ReadReferenceId(object reference)
        {
            if (reference == null)
            {
                return null;
            }
            // Falls back through ID, IDValue and Guid, and lastly the reference's own ToString, so
            // any non-null reference yields some text unless ToString itself returns null.
            return ReadString(reference, "ID") ?? ReadString(reference, "IDValue")
                   ?? ReadString(reference, "Guid") ?? reference.ToString();
        }

        private static string ReadReferenceGuid(object reference)
        {
            // Unlike ReadReferenceId there is no fallback, so a reference without a Guid value
            // gives null.
            return reference == null ? null : ReadString(reference, "Guid");
        }

        /// <summary>
        /// Returns null only when the reference has no GUID or the empty GUID. Otherwise it tries the GUID map, then
        /// an SDK load, and finally returns the GUID itself with a diagnostic entry, so the caller
        /// always gets a value.
        /// </summary>
        private static string ResolveCustomerId(object company, object customerReference, IReadOnlyDictionary<string, string> customerIdsByGuid, ICollection<object> diagnostics)
        {
            var guid = ReadReferenceGuid(customerReference);
            if (string.IsNullOrWhiteSpace(guid) || string.Equals(guid, "00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The map is tried with the GUID first and then the reference's ToString text, so a
            // map keyed by either form finds the customer.
            foreach (var key in ReadReferenceLookupKeys(customerReference))
            {
                if (customerIdsByGuid.TryGetValue(key, out var customerId))
                {
                    return customerId;
                }
            }

            // The SDK is asked to load the customer only after a map miss; a failed load gives
            // null and the method moves on to the fallback.
            var customer = LoadCustomerReference(company, customerReference);
            var loadedId = customer == null ? null : ReadString(customer, "ID");
            if (!string.IsNullOrWhiteSpace(loadedId))
            {
                return loadedId;
            }

            // The diagnostic is recorded but the GUID is still returned, so the caller keeps a
            // customer value and the entry shows that it is a GUID rather than an ID.
            diagnostics.Add(new
            {
                objectName = "customers",
                success = false,
                error = "Unable to resolve invoice CustomerReference.Guid '" + guid + "' to a customer ID; falling back to the GUID."
            });
            return guid;
        }

        /// <summary>
        /// Loads through the company's CustomerFactory using dynamic dispatch. Any exception,
        /// including a binder error for a missing Factories member, becomes null so
        /// ResolveCustomerId can fall back.
        /// </summary>
        private static object LoadCustomerReference(object company, object customerReference)
        {
            if (customerReference == null)
            {
                return null;
            }

            try
            {
                var customerFactory = ((dynamic)company).Factories.CustomerFactory;
                return customerFactory.Load(customerReference);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lazily yields up to two distinct keys: the GUID, unless it is blank or the empty GUID,
        /// and then ToString when that text differs from the GUID ignoring case. E.g. a reference
        /// whose ToString equals its Guid yields one key.
        /// </summary>
        private static IEnumerable<string> ReadReferenceLookupKeys(object reference)
        {
            if (reference == null)
            {
                yield break;
            }

            var guid = ReadReferenceGuid(reference);
            if (!string.IsNullOrWhiteSpace(guid) && !string.Equals(guid, "00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase))
            {
                yield return guid;
            }

            var value = reference.ToString();
            if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, guid, StringComparison.OrdinalIgnoreCase))
            {
                yield return value;
            }
        }

        private static void TrySet(object target, string propertyName, object value)
        {
            // Best-effort setter: null values, missing or read-only properties and conversion
            // failures all leave the target unchanged without an error.
            if (value == null)
            {
                return;
            }

            try
            {
                var property = target.GetType().GetProperty(propertyName);
                if (property == null || !property.CanWrite)
                {
                    return;
                }

                property.SetValue(target, Coerce(value, property.PropertyType), null);
            }
            catch
            {
                // A mapping error must not mask the SDK diagnostic.
            }
        }

        /// <summary>
        /// Follows the same steps as TrySet but returns a one-line description of the outcome
        /// instead of discarding it. E.g. setting an int 5 on a decimal Amount property gives
        /// "Amount: set System.Int32 -&gt; System.Decimal".
        /// </summary>
        private static string TrySetWithResult(object target, string propertyName, object value)
        {
            if (value == null)
            {
                return propertyName + ": skipped null value";
            }

            try
            {
                var property = target.GetType().GetProperty(propertyName);
                if (property == null)
                {
                    return propertyName + ": property not found";
                }
                if (!property.CanWrite)
                {
                    return propertyName + ": property is not writable";
                }

                var coerced = Coerce(value, property.PropertyType);
                property.SetValue(target, coerced, null);
                return propertyName + ": set " + value.GetType().FullName + " -> " + property.PropertyType.FullName;
            }
            catch (Exception error)
            {
                return propertyName + ": failed " + error.GetType().Name + ": " + error.Message;
            }
        }
        /// <summary>
        /// Unwraps Nullable&lt;T&gt;, so an int? property receives a converted int. A value already
        /// of that type is returned as is, and a number is turned into an enum by its underlying
        /// value. Anything else goes to Convert.ChangeType, which throws for incompatible types;
        /// e.g. "3" for an int property becomes 3.
        /// </summary>
        private static object Coerce(object value, Type targetType)
        {
            var resolvedType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (resolvedType.IsInstanceOfType(value))
            {
                return value;
            }
            if (resolvedType.IsEnum)
            {
                return Enum.ToObject(resolvedType, value);
            }
            return Convert.ChangeType(value, resolvedType);
        }

        private static string NormalizePath(string path)
        {
            // Blank input gives null. Otherwise surrounding whitespace is removed, then trailing
            // slashes and backslashes, so "Data/" becomes "Data".
            return string.IsNullOrWhiteSpace(path) ? null : path.Trim().TrimEnd('\\', '/');
        }

        private static string ReadPayloadString(BridgeRequest request, string key)
        {
            // Returns null when the payload or key is missing; a non-string value is turned into
            // text with ToString.
            return request.Payload != null && request.Payload.TryGetValue(key, out var value) ? value as string ?? value?.ToString() : null;
        }

        private static DateTime? ReadPayloadDate(BridgeRequest request, string key)
        {
            // A missing key or any text DateTime.TryParse rejects yields null. A parsed value
            // keeps only its date part, so any time of day is dropped.
            return !DateTime.TryParse(ReadPayloadString(request, key), out var value) ? null : (DateTime?)value.Date;
        }

        private static Dictionary<string, object> ReadPayloadObject(BridgeRequest request, string key)
        {
            // Only a value that is already a Dictionary<string, object> is returned; a value of
            // any other type yields null.
            return request.Payload != null && request.Payload.TryGetValue(key, out var value) ? value as Dictionary<string, object> : null;
        }

        private static IEnumerable<Dictionary<string, object>> ReadPayloadArray(BridgeRequest request, string key)
        {
            // A missing key or a value that is not an ArrayList gives an empty sequence, and
            // OfType silently skips elements that are not dictionaries.
            return !(request.Payload != null && request.Payload.TryGetValue(key, out var value) && value is ArrayList array) ? Enumerable.Empty<Dictionary<string, object>>() : array.OfType<Dictionary<string, object>>();
        }

        private static string ReadDictionaryString(Dictionary<string, object> source, string key)
        {
            // Unlike the payload readers, source is dereferenced directly, so it must be non-null;
            // a missing key gives null.
            return source.TryGetValue(key, out var value) ? value as string ?? value?.ToString() : null;
        }

        private static decimal? ReadDictionaryDecimal(Dictionary<string, object> source, string key)
        {
            // A missing key, a null value or a value that cannot be converted all give null
            // through ToDecimal.
            return source.TryGetValue(key, out var value) ? ToDecimal(value) : null;
        }

        private static short? ReadDictionaryShort(Dictionary<string, object> source, string key)
        {
            if (!source.TryGetValue(key, out var value) || value == null)
            {
                return null;
            }
            try
            {
                // Values that are not numeric or fall outside the Int16 range are caught and give
                // null, e.g. 40000 yields null instead of an OverflowException.
                return Convert.ToInt16(value);
            }
            catch
            {
                return null;
            }
        }

        private static decimal? ToDecimal(object value)
        {
            if (value == null)
            {
                return null;
            }
            try
            {
                // String input is parsed with the current culture, and any conversion failure
                // yields null.
                return Convert.ToDecimal(value);
            }
            catch
            {
                return null;
            }
        }

        private static void WriteSuccess(object payload)
        {
            // The envelope is one JSON object with no trailing newline. Its error is null, so
            // every response carries the same three keys: success, payload and error.
            Console.Write(Serializer.Serialize(new { success = true, payload, error = (object)null }));
        }

        private static void WriteFailure(string code, string message)
        {
            // The failure envelope has a null payload and an error object with the code and
            // message, e.g. code "ResourceNotFound".
            Console.Write(Serializer.Serialize(new { success = false, payload = (object)null, error = new { code, message } }));
        }

        private static ResourceManifestDto LoadResourceManifest()
        {
            var assembly = typeof(Program).Assembly;
            // Single requires exactly one embedded resource whose name ends in
            // .UsResources.generated.json; finding none or several throws
            // InvalidOperationException.
            var name = assembly.GetManifestResourceNames().Single(value => value.EndsWith(".UsResources.generated.json", StringComparison.Ordinal));
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return new JavaScriptSerializer().Deserialize<ResourceManifestDto>(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Uses the company object's own assembly when it is the SDK's public API assembly,
        /// otherwise the single loaded assembly with that name. Any version other than 2026.1 stops
        /// the call with UnsupportedRuntime.
        /// </summary>
        private static Assembly PublicApi(object company)
        {
            var assembly = company.GetType().Assembly;
            if (assembly.GetName().Name != "Sage.Peachtree.API")
            {
                assembly = AppDomain.CurrentDomain.GetAssemblies().Single(value => value.GetName().Name == "Sage.Peachtree.API");
            }
            var version = assembly.GetName().Version;
            if (version.Major != 2026 || version.Minor != 1)
            {
                throw new BridgeException("UnsupportedRuntime", "Typed resources require the captured Sage 50 US 2026.1 SDK.");
            }
            return assembly;
        }

        private static object ResourceInfo(object company, BridgeRequest request)
        {
            var assembly = PublicApi(company);
            // The executable is looked for in the directory that contains ApiDirectory. A missing
            // file leaves sageVersion null instead of failing the request.
            var exe = Path.Combine(Path.GetDirectoryName(request.ApiDirectory), "Peachw.exe");
            return new
            {
                edition = "sage50-us",
                sageVersion = File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion : null,
                apiVersion = assembly.GetName().Version.ToString(),
                schemaVersion = ResourceManifest.SchemaVersion,
                resources = ResourceManifest.Resources.Select(resource => new { resource = resource.Resource, operations = resource.Operations }).ToArray()
            };
        }

        /// <summary>
        /// Runs one typed resource command in a fixed order. It parses the action, validates the
        /// command, and checks that the manifest allows the action. It then lists, loads or creates
        /// the SDK record, applies data and lines, and checks the SDK's save or delete guard before
        /// saving or deleting. List and Get return before any write step.
        /// </summary>
        private static object ExecuteResource(object company, BridgeRequest request)
        {
            PublicApi(company);
            // Operation carries the prefix "us.". The rest must name a
            // ResourceAction, matched ignoring case, or Enum.Parse throws.
            var action = (ResourceAction)Enum.Parse(typeof(ResourceAction), request.Operation.Substring("us.".Length), true);
            var command = ReadResourceRequest(request, action);
            // Exactly one manifest entry may match. SingleOrDefault throws if two share a name,
            // and none raises the Unknown resource error.
            var definition = ResourceManifest.Resources.SingleOrDefault(resource => resource.Resource == command.Resource)
                ?? throw InvalidResource("Unknown resource.");
            // The action is compared in lowercase against the manifest's operation names; an
            // action that is not listed is reported as ReadOnlyResource.
            if (!definition.Operations.Contains(action.ToString().ToLowerInvariant()))
            {
                throw new BridgeException("ReadOnlyResource", "This resource has no supported public SDK write operation.");
            }
            // Lines are rejected up front for resources with no line type, before any SDK call is
            // made.
            if (definition.LineType == null && command.Data != null && command.Data.ContainsKey("lines"))
            {
                throw InvalidResource("This resource does not accept document lines.");
            }
            object factory = ApiProperty(ApiProperty(company, "Factories"), definition.Factory);
            IEnumerable<object> references = Enumerable.Empty<object>();
            // Create also lists every existing record, because the duplicate-code check below
            // needs them.
            if (action == ResourceAction.List || action == ResourceAction.Create)
            {
                var existing = InvokeApi(factory, "List");
                InvokeApi(existing, "Load");
                // Ordering by EntityId keeps the sequence stable, so the same offset selects the
                // same records while the data is unchanged.
                references = ((IEnumerable)existing).Cast<object>().OrderBy(EntityId);
            }
            if (action == ResourceAction.List)
            {
                // One extra record is taken to learn whether another page exists. E.g. Offset 0
                // and Limit 50 over 120 records takes 51, returns 50 and sets nextOffset to 50;
                // over 30 records nextOffset is null.
                var page = references.Skip(command.Offset).Take(command.Limit + 1).ToArray();
                var records = page.Take(command.Limit).Select(item => ProjectResource(item, 0)).ToArray();
                return new { records, nextOffset = page.Length > command.Limit ? (int?)(command.Offset + command.Limit) : null };
            }
            object record;
            if (action == ResourceAction.Create)
            {
                foreach (var required in definition.RequiredOnCreate)
                {
                    // A string that is empty after trimming counts as missing, so "  " for a
                    // required field fails just like an absent key.
                    if (!command.Data.TryGetValue(ResourceField(required), out var value) || value == null || (value is string text && text.Trim().Length == 0))
                    {
                        throw InvalidResource("Missing required field: " + ResourceField(required));
                    }
                }
                // The duplicate check compares code with the SDK ID, or else referenceNumber with
                // ReferenceNumber, as invariant text ignoring case. E.g. code "abc" clashes with
                // an existing ID "ABC". When neither key is sent, no check runs.
                var codeField = command.Data.ContainsKey("code") ? "code" : "referenceNumber";
                if (command.Data.TryGetValue(codeField, out var newKey) && references.Any(value => string.Equals(Convert.ToString(ApiProperty(value, codeField == "code" ? "ID" : "ReferenceNumber"), CultureInfo.InvariantCulture), Convert.ToString(newKey, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)))
                {
                    throw new BridgeException("ResourceExists", "A record with this reference already exists.");
                }
                // Save happens only after all fields, lines and default contact names have been
                // applied below.
                record = InvokeApi(factory, "Create");
            }
            else
            {
                try
                {
                    // Get, Update and Delete build a typed SDK reference from the GUID. A
                    // RecordNotFoundException raised inside the reflective call is reported as
                    // ResourceNotFound.
                    var nativeReference = CreateResourceReference(PublicApi(company).GetType(ApiPrefix + definition.NativeType, true), command.Id.Value);
                    record = InvokeApi(factory, "Load", nativeReference);
                }
                catch (TargetInvocationException error) when (RootException(error).GetType().Name == "RecordNotFoundException")
                {
                    throw new BridgeException("ResourceNotFound", "Resource not found.");
                }
                // A null load result is treated the same as a not-found exception.
                if (record == null)
                {
                    throw new BridgeException("ResourceNotFound", "Resource not found.");
                }
                if (action == ResourceAction.Get)
                {
                    return ProjectResource(record, 0);
                }
            }
            if (action != ResourceAction.Delete)
            {
                // The header fields are applied from a copy with lines removed, because
                // command.Data must keep its lines for the line loop below.
                var data = new Dictionary<string, object>(command.Data, StringComparer.Ordinal);
                data.Remove("lines");
                try
                {
                    ApplyResource(new ResourceWriteDto { Company = company, Record = record, Data = data });
                }
                catch (TargetInvocationException error)
                {
                    // Reflection wraps SDK errors in TargetInvocationException, so the message
                    // from RootException is surfaced as an invalid-resource error.
                    throw InvalidResource(RootException(error).Message);
                }
                if (action == ResourceAction.Create && definition.LineType != null)
                {
                    // Between 1 and 1000 lines are required. E.g. an empty list or 1001 lines
                    // fails before any line is added to the record.
                    if (!command.Data.TryGetValue("lines", out var rawLines) || !(rawLines is IList lines) || lines.Count < 1 || lines.Count > 1000)
                    {
                        throw InvalidResource("Create requires between one and 1000 lines.");
                    }
                    foreach (var rawLine in lines)
                    {
                        if (!(rawLine is Dictionary<string, object> line))
                        {
                            throw InvalidResource("Each line must be an object.");
                        }
                        // Each line is created by the record's add-line method and checked against
                        // the manifest's line type before its fields are written.
                        var lineObject = InvokeApi(record, definition.AddLineMethod);
                        if (!PublicApi(company).GetType(ApiPrefix + definition.LineType, true).IsInstanceOfType(lineObject))
                        {
                            throw InvalidResource("Unexpected SDK line type.");
                        }
                        try
                        {
                            ApplyResource(new ResourceWriteDto { Company = company, Record = lineObject, Data = line });
                        }
                        catch (TargetInvocationException error)
                        {
                            throw InvalidResource(RootException(error).Message);
                        }
                    }
                }
                // New customers and vendors get SetDefaultContactName on their bill-to or mail-to
                // contact after their own data is applied.
                if (action == ResourceAction.Create && definition.NativeType == "Customer")
                {
                    SetDefaultContactName(record, "BillToContact");
                }
                if (action == ResourceAction.Create && definition.NativeType == "Vendor")
                {
                    SetDefaultContactName(record, "MailToContact");
                }
            }
            // IsDeleteAllowed or IsSaveAllowed must be a bool equal to true. A missing property or
            // a non-bool value also blocks the write.
            var guard = ApiProperty(record, action == ResourceAction.Delete ? "IsDeleteAllowed" : "IsSaveAllowed");
            if (!(guard is bool) || !(bool)guard)
            {
                throw new BridgeException(action == ResourceAction.Delete ? "DeleteNotAllowed" : "SaveNotAllowed", "Sage does not allow this operation on the record.");
            }
            // Any failure during Save or Delete, or while projecting the saved record, is reported
            // as OutcomeUnknown, because the write may already have taken effect.
            try
            {
                InvokeApi(record, action == ResourceAction.Delete ? "Delete" : "Save");
                return action == ResourceAction.Delete ? (object)new { id = command.Id.Value.ToString("D"), deleted = true }
                    : ProjectResource(record, 0);
            }
            catch (Exception error)
            {
                throw new BridgeException("OutcomeUnknown", "Sage may have saved the write. Read and reconcile the record before another write. SDK: " + RootException(error).Message);
            }
        }

        /// <summary>
        /// Returns every record of one listable resource as a snapshot. The payload must contain
        /// exactly one key, resource.
        /// </summary>
        private static object ReadSnapshotRecords(object company, BridgeRequest request)
        {
            PublicApi(company);
            if (request.Payload == null || request.Payload.Count != 1 || !request.Payload.ContainsKey("resource"))
            {
                throw InvalidResource("Snapshot requires only a resource.");
            }
            // Reusing ReadResourceRequest with List applies its field and pagination checks; the
            // snapshot itself does not page.
            var command = ReadResourceRequest(request, ResourceAction.List);
            var definition = ResourceManifest.Resources.SingleOrDefault(value => value.Resource == command.Resource);
            if (definition == null || !definition.Operations.Contains("list"))
            {
                throw InvalidResource("Unknown snapshot resource.");
            }
            var records = InvokeApi(ApiProperty(ApiProperty(company, "Factories"), definition.Factory), "List");
            InvokeApi(records, "Load");
            // One record past the limit is taken, so an overflow is detected without enumerating
            // the whole collection.
            var loaded = ((IEnumerable)records).Cast<object>().Take(UsSnapshotLimits.MaximumRecords + 1).ToArray();
            if (loaded.Length > UsSnapshotLimits.MaximumRecords)
            {
                throw InvalidResource("Resource exceeds the snapshot record limit.");
            }
            var projected = new List<object>(loaded.Length);
            // The byte count starts with an allowance of 64. Each record adds its UTF-8 JSON
            // length plus one for a separator, and the total is checked against
            // UsSnapshotLimits.MaximumJsonBytes (32 MiB).
            var bytes = 64;
            foreach (var value in loaded)
            {
                var record = ProjectResource(value, 0);
                // E.g. two records that serialize to 100 and 200 bytes bring the count to 64 + 101
                // + 201 = 366.
                bytes += Encoding.UTF8.GetByteCount(Serializer.Serialize(record)) + 1;
                if (bytes > UsSnapshotLimits.MaximumJsonBytes)
                {
                    throw InvalidResource("Sage snapshot exceeds the 32 MiB limit.");
                }
                projected.Add(record);
            }
            return new { data = projected };
        }

        /// <summary>
        /// Rejects any payload key other than the five known ones. It then round-trips the payload
        /// through the serializer to bind it to ResourceCommandDto, and any binding error becomes
        /// Invalid resource command.
        /// </summary>
        private static ResourceCommandDto ReadResourceRequest(BridgeRequest request, ResourceAction action)
        {
            if (request.Payload == null || request.Payload.Keys.Any(key => key != "resource" && key != "id" && key != "data" && key != "limit" && key != "offset"))
            {
                throw InvalidResource("Invalid resource command fields.");
            }
            ResourceCommandDto command;
            try
            {
                command = Serializer.Deserialize<ResourceCommandDto>(Serializer.Serialize(request.Payload));
            }
            catch (Exception)
            {
                throw InvalidResource("Invalid resource command.");
            }
            // Limit must be 1 to 100 and Offset 0 to 1000000 for every action, not only for List.
            if (command.Limit < 1 || command.Limit > 100 || command.Offset < 0 || command.Offset > 1000000)
            {
                throw InvalidResource("Invalid pagination.");
            }
            // List and Create reject an ID, while Get, Update and Delete require a non-empty GUID.
            if (action == ResourceAction.List || action == ResourceAction.Create)
            {
                if (command.Id.HasValue)
                {
                    throw InvalidResource("This action does not accept an ID.");
                }
            }
            else if (!command.Id.HasValue || command.Id == Guid.Empty)
            {
                throw InvalidResource("A nonempty GUID is required.");
            }
            // Create and Update need nonempty data, and Update may not change code or lines. List,
            // Get and Delete must send no data at all.
            if (action == ResourceAction.Create || action == ResourceAction.Update)
            {
                if (command.Data == null || command.Data.Count == 0)
                {
                    throw InvalidResource("Nonempty write data is required.");
                }
                if (action == ResourceAction.Update && (command.Data.ContainsKey("code") || command.Data.ContainsKey("lines")))
                {
                    throw InvalidResource("Update cannot replace a business code or document lines.");
                }
            }
            else if (command.Data != null)
            {
                throw InvalidResource("Read/delete operations do not accept write data.");
            }
            return command;
        }

        /// <summary>
        /// Turns an SDK value into JSON-ready data. Enums become integers, dates fixed-format text,
        /// GUIDs D-format text and primitives stay as they are. Entity references become a guid
        /// object or null, collections become lists, and other objects become dictionaries of their
        /// resource properties. Depth above 12 or a collection over 10000 items raises an error,
        /// which bounds the recursion.
        /// </summary>
        private static object ProjectResource(object value, int depth)
        {
            if (depth > 12)
            {
                throw InvalidResource("SDK record nesting exceeds the supported limit.");
            }
            if (value == null)
            {
                return null;
            }
            var type = value.GetType();
            if (type.IsEnum)
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            if (value is DateTime dateTime)
            {
                // The format carries no offset or Z suffix, so the DateTime's Kind is not part of
                // the output.
                return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            }
            if (value is Guid guid)
            {
                return guid.ToString("D");
            }
            if (value is string || value is bool || value is decimal || type.IsPrimitive)
            {
                return value;
            }
            var apiType = PublicApiType(type);
            // References are checked before the IEnumerable branch, and an empty Guid projects as
            // null rather than an object.
            if (apiType.Name.StartsWith("EntityReference", StringComparison.Ordinal))
            {
                var referenceGuid = (Guid)ApiProperty(value, "Guid");
                return referenceGuid == Guid.Empty ? (object)null : new { guid = referenceGuid.ToString("D") };
            }
            if (value is IEnumerable values)
            {
                var projected = new List<object>();
                foreach (var item in values)
                {
                    if (projected.Count >= 10000)
                    {
                        throw InvalidResource("SDK collection exceeds the supported limit.");
                    }
                    projected.Add(ProjectResource(item, depth + 1));
                }
                return projected;
            }
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var property in ResourceProperties(apiType))
            {
                result.Add(ResourceField(property.Name), ProjectResource(property.GetValue(value, null), depth + 1));
            }
            // Entity types also get an id field from EntityId, added after their properties.
            if (apiType.Assembly.GetType(ApiPrefix + "Entity", true).IsAssignableFrom(apiType))
            {
                result.Add("id", EntityId(value).ToString("D"));
            }
            return result;
        }

        /// <summary>
        /// Writes a dictionary onto an SDK object by resource field name and recurses into nested
        /// writable properties. Keys must match the ResourceField names of ResourceProperties
        /// exactly, and any unknown key fails the whole write.
        /// </summary>
        private static void ApplyResource(ResourceWriteDto request)
        {
            if (request.Depth > 12)
            {
                throw InvalidResource("Write nesting exceeds the supported limit.");
            }
            var type = PublicApiType(request.Record.GetType());
            var properties = ResourceProperties(type).ToDictionary(property => ResourceField(property.Name), StringComparer.Ordinal);
            // usingPaymentDefaults is applied before every other key, so the remaining fields are
            // set after it regardless of dictionary order.
            foreach (var entry in request.Data.OrderBy(entry => entry.Key == "usingPaymentDefaults" ? 0 : 1))
            {
                if (!properties.TryGetValue(entry.Key, out var property))
                {
                    throw InvalidResource("Unknown field: " + entry.Key);
                }
                // A property listed in NestedWritable as Type.Property is written through its
                // current value even without a setter. Its data must be an object, and the depth
                // grows by one.
                var nested = NestedWritable.Contains(type.Name + "." + property.Name);
                if (property.GetSetMethod() == null && !nested)
                {
                    throw InvalidResource("Read-only field: " + entry.Key);
                }
                if (nested)
                {
                    if (!(entry.Value is Dictionary<string, object> nestedData))
                    {
                        throw InvalidResource("A nested object is required: " + entry.Key);
                    }
                    ApplyResource(new ResourceWriteDto { Company = request.Company, Record = property.GetValue(request.Record, null), Data = nestedData, Depth = request.Depth + 1 });
                    continue;
                }
                // Plain values go through ConvertResourceValue with the property type before they
                // are assigned.
                property.SetValue(request.Record, ConvertResourceValue(entry.Value, property.PropertyType, request), null);
            }
        }
    }
}
