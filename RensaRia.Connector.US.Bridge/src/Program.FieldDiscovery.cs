/*
 * Builds anonymous, serializable reports describing a list object and a factory object. The
 * reports are built through runtime dynamic calls and reflection. DiscoverList calls Load on the
 * list, then walks its items into per-item descriptions. DiscoverCreateSurface lists the factory's
 * public methods and calls its Create. If Create returns an object, it describes that object, its
 * writable properties and a save probe. Failures are caught and recorded as text in each report's
 * notes rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Microsoft.CSharp.RuntimeBinder;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object DiscoverList(string resource, string factoryPath, object list, int? limit)
        {
            var notes = new List<string>();
            var objects = new List<object>();
            var loaded = false;

            // If Load throws, loaded stays false, so no items are enumerated and totalCount stays
            // 0.
            try
            {
                ((dynamic)list).Load();
                loaded = true;
            }
            catch (System.Exception exception)
            {
                notes.Add("Load failed: " + exception.GetType().Name + ": " + exception.Message);
            }

            var totalCount = 0;
            // The resource name is matched case-insensitively, so "Invoices" also limits the
            // description depth to 2; every other resource uses 4.
            var depth = string.Equals(resource, "invoices", StringComparison.OrdinalIgnoreCase) ? 2 : 4;

            if (loaded)
            {
                var index = 0;
                foreach (var item in Enumerate(list))
                {
                    // A null limit means no cap. Items past the limit are still counted, so with
                    // limit 3 and 10 items, returnedCount is 3 and totalCount is 10.
                    if (!limit.HasValue || objects.Count < limit.Value)
                    {
                        objects.Add(DiscoverObject(item, index, depth, true));
                    }

                    totalCount++;
                    index++;
                }
            }

            return new
            {
                resource,
                factoryPath,
                discoveredAtUtc = DateTime.UtcNow.ToString("O"),
                listTypeName = list.GetType().FullName,
                loadSucceeded = loaded,
                totalCount,
                limit,
                returnedCount = objects.Count,
                firstError = (int?)null,
                notes,
                objects
            };
        }

        private static object DiscoverCreateSurface(string resource, string factoryPath, object factory)
        {
            var notes = new List<string>();
            object created = null;
            var createInvoked = false;
            var createSucceeded = false;
            object saveProbe = null;
            var factoryType = factory.GetType();
            var createMethods = factoryType
                .GetMethods()
                .Where(method => method.Name == "Create")
                .Select(DescribeMethod)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            try
            {
                // The dynamic call binds at runtime to a Create overload taking no arguments; if
                // none exists, a RuntimeBinderException is thrown.
                created = ((dynamic)factory).Create();
                createInvoked = true;
                // A Create call that returns null counts as invoked but not succeeded, and it
                // skips the save probe and property discovery.
                createSucceeded = created != null;
            }
            catch (RuntimeBinderException exception)
            {
                notes.Add("Create missing or not invokable: " + exception.Message);
            }
            catch (System.Exception exception)
            {
                // For any other exception, the call is treated as invoked only when the factory
                // has at least one public method named Create.
                createInvoked = createMethods.Count > 0;
                notes.Add("Create failed: " + exception.GetType().Name + ": " + exception.Message);
            }

            if (created != null)
            {
                saveProbe = DiscoverSaveProbe(created);
            }

            return new
            {
                resource,
                factoryPath,
                discoveredAtUtc = DateTime.UtcNow.ToString("O"),
                factoryTypeName = factoryType.FullName,
                allPublicMethods = factoryType
                    .GetMethods()
                    .Where(method => method.DeclaringType != typeof(object) && !method.IsSpecialName)
                    .Select(DescribeMethod)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToList(),
                createInvoked,
                createSucceeded,
                createMethods,
                createdEmptyObject = created == null ? null : DiscoverObject(created, 0, 4, true),
                writableProperties = created == null ? new List<object>() : DiscoverWritableProperties(created),
                saveProbe,
                notes
            };
        }
    }
}
