/*
 * Declares the bridge's shared data shapes: an incoming request with an optional limit and a
 * free-form payload, an exception that carries a code with its message, resource manifest, command
 * and write DTOs, action and authorization-result enums, and fixed snapshot size caps. None of
 * these types hold logic beyond property defaults.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    static partial class Program
    {
        enum AuthorizationResult
        {
            NoCredentials,
            Granted,
            Pending,
            CompanyLocked,
            LoginRestricted,
            Denied,
            CorruptedOrTampered
        }
    }
}

namespace RensaRia.Connector.US.Bridge
{
    public sealed class BridgeRequest
    {
        public string Operation { get; set; }
        /// <summary>
        /// Nullable, so a request that leaves the limit out can be told apart from one that sends
        /// zero.
        /// </summary>
        public int? Limit { get; set; }
        public string ApplicationId { get; set; }
        public string CompanyPath { get; set; }
        public string CompanyName { get; set; }
        public string ApiDirectory { get; set; }
        public Dictionary<string, object> Payload { get; set; }
    }
}

namespace RensaRia.Connector.US.Bridge
{
    sealed class BridgeException : Exception
    {
        /// <summary>
        /// Code is get-only and set once here, so it stays fixed for the exception's lifetime, next
        /// to the base message.
        /// </summary>
        public BridgeException(string code, string message) : base(message) { Code = code; }
        public string Code { get; }
    }
}

namespace RensaRia.Connector.US.Bridge
{
    sealed class ResourceManifestDto { public string SchemaVersion { get; set; } public string[] TechnicalProperties { get; set; } public ResourceDefinitionDto[] Resources { get; set; } }
    sealed class ResourceDefinitionDto { public string Resource { get; set; } public string NativeType { get; set; } public string Factory { get; set; } public string[] Operations { get; set; } public string[] RequiredOnCreate { get; set; } public string LineType { get; set; } public string AddLineMethod { get; set; } }
    /// <summary>
    /// Limit starts at 25 when never assigned, while Offset starts at 0 and a null Id means no
    /// record was named.
    /// </summary>
    sealed class ResourceCommandDto { public string Resource { get; set; } public Guid? Id { get; set; } public int Limit { get; set; } = 25; public System.Collections.Generic.Dictionary<string, object> Data { get; set; } public int Offset { get; set; } }
    sealed class ResourceWriteDto { public object Company { get; set; } public object Record { get; set; } public System.Collections.Generic.Dictionary<string, object> Data { get; set; } public int Depth { get; set; } }
    enum ResourceAction { List, Get, Create, Update, Delete }
}

namespace RensaRia.Connector.US
{
    static class UsSnapshotLimits
    {
        public const int MaximumRecords = 100000;
        /// <summary>
        /// 32 * 1024 * 1024 works out to 33,554,432 bytes, that is 32 MiB.
        /// </summary>
        public const int MaximumJsonBytes = 32 * 1024 * 1024;
    }
}
