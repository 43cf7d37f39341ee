/*
 * Reflection and dynamic dispatch read objects whose types are only known at run time. Discovery
 * helpers turn an object into nested anonymous descriptions of its methods and property values,
 * with a depth limit. Lookup builders load customer and inventory lists from the company's
 * factories and map every reference key to an ID. Invoice line mapping uses those maps, then a
 * factory load, then the raw reference to turn item references into IDs. The null-tolerant readers
 * underneath all of this return null rather than throw when a property is missing or unreadable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        /// <summary>
        /// Lists the Save overload signatures in ordinal order without ever invoking Save, so
        /// attempted is always false and the object is only descriptive.
        /// </summary>
        private static object DiscoverSaveProbe(object created)
        {
            List<string> saveMethods = created.GetType().GetMethods()
                .Where(method => method.Name == "Save")
                .Select(DescribeMethod)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            return new
            {
                hasSaveMethod = saveMethods.Count > 0,
                saveMethods = saveMethods,
                attempted = false,
                message = "Skipped intentionally: probing Save() requirements by executing an empty save could create or mutate sample-company records. Required fields will be verified with timestamped smoke creates."
            };
        }

        /// <summary>
        /// Despite the name, every public non-indexed property is listed, and canWrite tells which
        /// ones have a setter. The accessor fields hold the MethodInfo.ToString text, or null when
        /// that accessor is absent.
        /// </summary>
        private static List<object> DiscoverWritableProperties(object source)
        {
            return source.GetType().GetProperties()
                .Where(property => property.GetIndexParameters().Length == 0)
                .OrderBy(property => property.Name, StringComparer.Ordinal)
                .Select(property => new
                {
                    name = property.Name,
                    typeName = property.PropertyType.FullName,
                    canRead = property.CanRead,
                    canWrite = property.CanWrite,
                    setAccessibility = property.SetMethod == null ? null : property.SetMethod.ToString(),
                    getAccessibility = property.GetMethod == null ? null : property.GetMethod.ToString()
                })
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Depth counts the remaining levels of nesting. With depth 2, properties are formatted at
        /// depth 1, so nested objects are expanded once and their own properties are formatted at
        /// depth 0, which means ToString. Nested calls pass includeMethods false, so method lists
        /// appear only at the top level.
        /// </summary>
        private static object DiscoverObject(object source, int index, int depth, bool includeMethods = true)
        {
            var properties = new Dictionary<string, object>();
            var readErrors = new List<string>();
            // A null source yields a null typeName and empty methods, properties and readErrors
            // rather than an exception.
            Type sourceType = source == null ? null : source.GetType();
            List<string> methods = sourceType == null || !includeMethods
                ? new List<string>()
                : sourceType.GetMethods()
                    .Where(method => method.DeclaringType != typeof(object) && !method.IsSpecialName)
                    .Select(DescribeMethod)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToList();

            if (source != null)
            {
                foreach (PropertyInfo property in sourceType.GetProperties().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    if (property.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }

                    // Each property is read in its own try so one throwing getter does not abort
                    // the rest. Because GetValue wraps getter exceptions, the recorded type name
                    // is usually TargetInvocationException.
                    try
                    {
                        object value = property.GetValue(source, null);
                        properties[property.Name] = FormatDiscoveryValue(value, depth - 1);
                    }
                    catch (Exception ex)
                    {
                        readErrors.Add(property.Name + ": " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            return new
            {
                index = index,
                typeName = sourceType == null ? null : sourceType.FullName,
                methods = methods,
                properties = properties,
                readErrors = readErrors
            };
        }

        /// <summary>
        /// Known primitives and strings pass through unchanged. DateTime becomes a string.
        /// Collections become a bounded preview, and other objects are expanded while depth
        /// remains, otherwise reduced to ToString.
        /// </summary>
        private static object FormatDiscoveryValue(object value, int depth)
        {
            if (value == null)
            {
                return null;
            }

            if (value is string || value is bool || value is decimal || value is int || value is short || value is long || value is double || value is float)
            {
                return value;
            }

            if (value is DateTime)
            {
                // The "O" round-trip format keeps date, time and offset information in ISO 8601
                // form.
                return ((DateTime)value).ToString("O");
            }

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                var preview = new List<object>();
                int index = 0;
                foreach (object item in enumerable)
                {
                    // At most 10 elements are previewed, so previewCount is the preview size, not
                    // the collection size: a 25-element list reports 10.
                    if (index >= 10)
                    {
                        break;
                    }

                    // Elements are expanded at the same depth as the collection itself, so a
                    // collection does not consume a nesting level, and each element keeps its
                    // position as its index.
                    preview.Add(depth <= 0 ? (item == null ? null : item.ToString()) : DiscoverObject(item, index, depth, false));
                    index++;
                }

                return new
                {
                    typeName = value.GetType().FullName,
                    previewCount = preview.Count,
                    preview = preview
                };
            }

            return depth <= 0 ? value.ToString() : DiscoverObject(value, 0, depth, false);
        }

        private static string DescribeMethod(MethodInfo method)
        {
            // Produces a readable signature from short type names, for example "Load(String id)",
            // so that overloads can be told apart in the sorted lists.
            return method.Name + "(" + string.Join(", ", method.GetParameters().Select(parameter => parameter.ParameterType.Name + " " + parameter.Name)) + ")";
        }

        /// <summary>
        /// Load is called on the list through dynamic dispatch before enumerating. The match is a
        /// case-insensitive linear scan and returns null when nothing matches. A null id matches
        /// the first entity whose ID reads as null.
        /// </summary>
        private static object FindById(object list, string id)
        {
            ((dynamic)list).Load();
            return Enumerate(list).FirstOrDefault(entity => string.Equals(ReadString(entity, "ID"), id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps each lookup key from a customer's Key, its bill-to and ship-to contacts, and all
        /// its contacts to that customer's ID. Keys compare case-insensitively, and when two
        /// customers yield the same key the one enumerated last wins. Customers with a blank ID are
        /// skipped.
        /// </summary>
        private static Dictionary<string, string> BuildCustomerIdMap(dynamic company)
        {
            dynamic customers = company.Factories.CustomerFactory.List();
            customers.Load();
            var customersByGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (object customer in Enumerate((object)customers))
            {
                string customerId = ReadString(customer, "ID");
                if (string.IsNullOrWhiteSpace(customerId))
                {
                    continue;
                }

                AddCustomerGuid(customersByGuid, customerId, ReadProperty(customer, "Key"));
                AddCustomerContactGuid(customersByGuid, customerId, ReadProperty(customer, "BillToContact"));
                AddCustomerContactGuid(customersByGuid, customerId, ReadProperty(customer, "ShipToContact"));
                object contacts = ReadProperty(customer, "Contacts");
                if (contacts != null)
                {
                    foreach (object contact in Enumerate(contacts))
                    {
                        AddCustomerContactGuid(customersByGuid, customerId, contact);
                    }
                }
            }

            return customersByGuid;
        }

        /// <summary>
        /// Both the contact's Key property and the contact object itself are offered as references,
        /// so keys derivable from either form end up in the map.
        /// </summary>
        private static void AddCustomerContactGuid(IDictionary<string, string> customersByGuid, string customerId, object contact)
        {
            if (contact == null)
            {
                return;
            }

            AddCustomerGuid(customersByGuid, customerId, ReadProperty(contact, "Key"));
            AddCustomerGuid(customersByGuid, customerId, contact);
        }

        private static void AddCustomerGuid(IDictionary<string, string> customersByGuid, string customerId, object reference)
        {
            foreach (string key in ReadReferenceLookupKeys(reference))
            {
                customersByGuid[key] = customerId;
            }
        }

        /// <summary>
        /// Same shape as the customer map, but only each item's Key is registered. Later items
        /// overwrite earlier ones on a shared key.
        /// </summary>
        private static Dictionary<string, string> BuildInventoryItemIdMap(dynamic company)
        {
            dynamic items = company.Factories.InventoryItemFactory.List();
            items.Load();
            var itemsByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in Enumerate((object)items))
            {
                string itemId = ReadString(item, "ID");
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    continue;
                }

                foreach (string key in ReadReferenceLookupKeys(ReadProperty(item, "Key")))
                {
                    itemsByKey[key] = itemId;
                }
            }

            return itemsByKey;
        }

        /// <summary>
        /// lineId is a 1-based sequence taken from the running count, so the first line is "1". A
        /// missing ApplyToSalesLines yields an empty list. Any field that cannot be read is null.
        /// </summary>
        private static List<object> MapInvoiceLines(object company, object invoice, IReadOnlyDictionary<string, string> itemIdsByGuid, ICollection<object> diagnostics)
        {
            var lines = new List<object>();
            foreach (object line in Enumerate(ReadProperty(invoice, "ApplyToSalesLines")))
            {
                lines.Add(new
                {
                    lineId = (lines.Count + 1).ToString(),
                    stockCode = ResolveInventoryItemId(company, ReadProperty(line, "InventoryItemReference"), itemIdsByGuid, diagnostics),
                    accountRef = ReadReferenceId(ReadProperty(line, "AccountReference")),
                    description = ReadString(line, "Description"),
                    quantity = ReadDecimal(line, "Quantity"),
                    unitPrice = ReadDecimal(line, "UnitPrice"),
                    netAmount = ReadDecimal(line, "Amount")
                });
            }

            return lines;
        }

        /// <summary>
        /// Resolution order is map lookup (the first key that hits wins), then a factory load, then
        /// the raw reference ID. A diagnostic is recorded only when that raw fallback is non-blank.
        /// A blank or null fallback is returned silently.
        /// </summary>
        private static string ResolveInventoryItemId(object company, object itemReference, IReadOnlyDictionary<string, string> itemIdsByGuid, ICollection<object> diagnostics)
        {
            foreach (string key in ReadReferenceLookupKeys(itemReference))
            {
                if (itemIdsByGuid.TryGetValue(key, out string itemId))
                {
                    return itemId;
                }
            }

            object itemEntity = LoadInventoryItemReference(company, itemReference);
            string resolvedItemId = itemEntity == null ? null : ReadString(itemEntity, "ID");
            if (!string.IsNullOrWhiteSpace(resolvedItemId))
            {
                return resolvedItemId;
            }

            string fallback = ReadReferenceId(itemReference);
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                diagnostics.Add(new
                {
                    objectName = "items",
                    success = false,
                    error = "Unable to resolve invoice line InventoryItemReference '" + fallback + "' to an item ID; falling back to the raw reference."
                });
            }

            return fallback;
        }

        /// <summary>
        /// The factory's Load overload is chosen at run time from the reference's actual type. Any
        /// failure, including a missing overload, yields null so that resolution can fall through.
        /// </summary>
        private static dynamic LoadInventoryItemReference(dynamic company, object itemReference)
        {
            if (itemReference == null)
            {
                return null;
            }

            try
            {
                dynamic factory = company.Factories.InventoryItemFactory;
                return factory.Load((dynamic)itemReference);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null or non-enumerable input becomes an empty sequence, which lets callers loop over
        /// optional collections without null checks.
        /// </summary>
        private static IEnumerable<object> Enumerate(object source)
        {
            IEnumerable items = source as IEnumerable;
            return items == null ? Enumerable.Empty<object>() : items.Cast<object>();
        }

        /// <summary>
        /// Only public instance properties matched by exact name are read. Null source, missing
        /// property, an ambiguous match or a throwing getter all give the same null, so callers
        /// cannot tell these cases apart.
        /// </summary>
        private static object ReadProperty(object source, string propertyName)
        {
            if (source == null)
            {
                return null;
            }

            try
            {
                PropertyInfo property = source.GetType().GetProperty(propertyName);
                return property == null ? null : property.GetValue(source, null);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadString(object source, string propertyName)
        {
            object value = ReadProperty(source, propertyName);
            return value == null ? null : value.ToString();
        }

        private static string ReadNestedString(object source, string objectPropertyName, string valuePropertyName)
        {
            object nested = ReadProperty(source, objectPropertyName);
            return nested == null ? null : ReadString(nested, valuePropertyName);
        }

        /// <summary>
        /// Returns null when the nested object is absent, and otherwise whatever ReadDecimal gives
        /// for the inner property.
        /// </summary>
        private static decimal? ReadNestedDecimal(object source, string objectPropertyName, string valuePropertyName)
        {
            object nested = ReadProperty(source, objectPropertyName);
            return nested == null ? (decimal?)null : ReadDecimal(nested, valuePropertyName);
        }

        private static decimal? ReadDecimal(object source, string propertyName)
        {
            return ToDecimal(ReadProperty(source, propertyName));
        }

        /// <summary>
        /// Convert.ToBoolean handles bools, numbers (non-zero is true) and "true"/"false" text. The
        /// TryParse fallback covers values that do not convert but whose ToString is such text.
        /// Anything else, such as "yes", gives null.
        /// </summary>
        private static bool? ReadBool(object source, string propertyName)
        {
            object value = ReadProperty(source, propertyName);
            if (value == null)
            {
                return null;
            }

            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return bool.TryParse(value.ToString(), out bool parsed) ? parsed : (bool?)null;
            }
        }

        /// <summary>
        /// QuantityOnHand is invoked as a method taking today's date. A missing method, a failed
        /// call or a non-convertible result all give null.
        /// </summary>
        private static decimal? ReadQuantityOnHand(dynamic item)
        {
            try
            {
                return Convert.ToDecimal(item.QuantityOnHand(DateTime.Today));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Price levels are scanned in collection order, preferring UnitPrice over Price within a
        /// level. The first level with either value wins.
        /// </summary>
        private static decimal? ReadFirstPrice(object item)
        {
            foreach (object level in Enumerate(ReadProperty(item, "PriceLevels")))
            {
                decimal? price = ReadDecimal(level, "UnitPrice") ?? ReadDecimal(level, "Price");
                if (price.HasValue)
                {
                    return price;
                }
            }

            return null;
        }

        /// <summary>
        /// Inactive takes precedence over prospect. Flags that cannot be read count as false, so a
        /// customer with neither readable flag is "active".
        /// </summary>
        private static string ReadCustomerStatus(object customer)
        {
            if ((ReadBool(customer, "IsInactive") ?? false))
            {
                return "inactive";
            }

            return (ReadBool(customer, "IsProspect") ?? false) ? "prospect" : "active";
        }

        /// <summary>
        /// Out-of-range values throw an OverflowException in Convert.ToInt16 and become null, for
        /// example 40000.
        /// </summary>
        private static short? ReadShort(object source, string propertyName)
        {
            object value = ReadProperty(source, propertyName);
            if (value == null)
            {
                return null;
            }

            try
            {
                return Convert.ToInt16(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A DateTime is reduced to its date part, so 2021-03-04 15:30 becomes "2021-03-04". Other
        /// values, such as strings, pass through ToString unchanged.
        /// </summary>
        private static string ReadDate(object source, string propertyName)
        {
            object value = ReadProperty(source, propertyName);
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd");
            }

            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// The ?? chain only falls through on null. An entry whose Number is empty is skipped
        /// outright without trying PhoneNumber or its ToString.
        /// </summary>
        private static string ReadFirstPhoneNumber(object customer)
        {
            foreach (object number in Enumerate(ReadProperty(customer, "PhoneNumbers")))
            {
                string value = ReadString(number, "Number") ?? ReadString(number, "PhoneNumber") ?? number.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Only the first existing entry is updated, because the loop returns after one pass.
        /// Nothing is created when the collection is empty or missing, and a blank telephone
        /// changes nothing.
        /// </summary>
        private static void SetFirstPhoneNumber(object customer, string telephone)
        {
            if (string.IsNullOrWhiteSpace(telephone))
            {
                return;
            }

            foreach (object number in Enumerate(ReadProperty(customer, "PhoneNumbers")))
            {
                TrySet(number, "Number", telephone);
                return;
            }
        }
    }
}
