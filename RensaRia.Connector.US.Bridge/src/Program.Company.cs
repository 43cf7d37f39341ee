/*
 * Picks one company from a session's company list, maps a company object to a record of fixed
 * shape, and turns an authorization result into a bridge error. ResolveCompany matches by the
 * configured path when it is non-blank, otherwise by the trimmed name, both case-insensitively,
 * and returns only a unique match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object ResolveCompany(dynamic session, BridgeRequest request)
        {
            // The path wins whenever it has text, so a whitespace-only path falls back to matching
            // by name.
            string configuredPath = NormalizePath(request.CompanyPath);
            string configuredName = request.CompanyName?.Trim();
            // The list is built once so that both filters and the Count checks below work on the
            // same snapshot.
            var companies = ((IEnumerable)session.CompanyList()).Cast<dynamic>().ToList();
            var matches = string.IsNullOrWhiteSpace(configuredPath)
                ? companies.Where(company => string.Equals(company.CompanyName, configuredName, StringComparison.OrdinalIgnoreCase)).ToList()
                : companies.Where(company => string.Equals(NormalizePath(company.Path), configuredPath, StringComparison.OrdinalIgnoreCase)).ToList();

            if (matches.Count == 1)
            {
                return matches[0];
            }

            if (matches.Count == 0)
            {
                // The error detail reports whichever key was used for matching, path or name.
                throw new BridgeException("CompanyNotFound", string.IsNullOrWhiteSpace(configuredPath) ? configuredName : configuredPath);
            }

            throw new BridgeException("AmbiguousCompanyMatch", string.IsNullOrWhiteSpace(configuredPath) ? configuredName : configuredPath);
        }

        /// <summary>
        /// Country is fixed to "us", while Region and Currency stay null in every record.
        /// </summary>
        private static object GetCompany(dynamic companyIdentifier)
        {
            // NativeId reuses the company name, since no separate identifier is read here.
            return new
            {
                NativeId = (object)companyIdentifier.CompanyName,
                CompanyName = (object)companyIdentifier.CompanyName,
                CompanyGuid = (object)companyIdentifier.Guid,
                CompanySchemaVersion = (object)companyIdentifier.SchemaVersion,
                Country = "us",
                Region = default(string),
                Currency = default(string)
            };
        }

        private static void ThrowIfUnauthorized(AuthorizationResult authorization)
        {
            // Only Granted returns. Pending, locked or login-restricted, and denied or tampered
            // results each map to one error code, and any other value becomes AuthorizationDenied
            // carrying its enum name.
            switch (authorization)
            {
                case AuthorizationResult.Granted:
                    return;
                case AuthorizationResult.Pending:
                    throw new BridgeException("AuthorizationPending", "Sage 50 US access is pending approval.");
                case AuthorizationResult.CompanyLocked:
                case AuthorizationResult.LoginRestricted:
                    throw new BridgeException("CompanyLocked", "Sage 50 US company is locked or login restricted.");
                case AuthorizationResult.Denied:
                case AuthorizationResult.CorruptedOrTampered:
                    throw new BridgeException("AuthorizationDenied", "Sage 50 US access was denied.");
                default:
                    throw new BridgeException("AuthorizationDenied", authorization.ToString());
            }
        }
    }
}
