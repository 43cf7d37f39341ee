/*
 * Converts JSON-deserialized request values into the typed values and objects of the
 * Sage.Peachtree.API SDK, working only through reflection on public SDK types.
 * ConvertResourceValue is the central switch: scalars are checked and converted, reference
 * dictionaries are loaded through the company, payment terms are built by the SDK factory, and
 * contact dictionaries create a child record that ApplyResource fills at a deeper Depth.
 * PublicApiType, ApiProperty and InvokeApi find the members they use on the nearest public SDK
 * base type. Every validation failure is raised as a BridgeException with the code
 * "InvalidResourceData".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        /// <summary>
        /// The length limit is raised to its maximum so that large payloads are not rejected by the
        /// serializer's default limit.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer=new JavaScriptSerializer{MaxJsonLength=Int32.MaxValue};
        /// <summary>
        /// Built once during type initialization; ResourceProperties reads its TechnicalProperties
        /// set.
        /// </summary>
        private static readonly ResourceManifestDto ResourceManifest=LoadResourceManifest();
        /// <summary>
        /// Keys have the form "Type.Property" and are compared ordinally, so case must match
        /// exactly.
        /// </summary>
        private static readonly HashSet<string> NestedWritable=new HashSet<string>(StringComparer.Ordinal){"Customer.BillToContact","Vendor.MailToContact","Contact.Address"};
        private static object ConvertResourceValue(object value,Type target,ResourceWriteDto request)
        {
            // Non-null only for Nullable<T>; the null check below depends on it to allow null for
            // int? but reject it for int.
            var underlying=Nullable.GetUnderlyingType(target);
            if(value==null)
            {
                if(target.IsValueType && underlying==null) throw InvalidResource("Null is not allowed for "+target.Name);
                return null;
            }
            // A non-null value for T? is validated exactly as a T.
            if(underlying!=null) return ConvertResourceValue(value,underlying,request);
            if(target.IsEnum)
            {
                // Only a JSON integer that fits in int is accepted; strings and fractional numbers
                // are rejected before conversion.
                if(!(value is int)) throw InvalidResource("Invalid enum value for "+target.Name);
                object code;
                // Narrowing to the enum's underlying type fails for out-of-range codes, such as
                // 300 for a byte-backed enum.
                try{code=Convert.ChangeType(value,Enum.GetUnderlyingType(target),System.Globalization.CultureInfo.InvariantCulture);}
                catch(Exception){throw InvalidResource("Invalid enum value for "+target.Name);}
                // IsDefined needs an exact member value, so combinations that are not declared as
                // members are rejected.
                if(!Enum.IsDefined(target,code)) throw InvalidResource("Invalid enum value for "+target.Name);
                return Enum.ToObject(target,code);
            }
            if(target==typeof(string))
            {
                var text=value as string;
                if(text==null || text.Length>100000) throw InvalidResource("Invalid string.");
                return text;
            }
            if(target==typeof(bool))
            {
                if(!(value is bool)) throw InvalidResource("A boolean is required.");
                return value;
            }
            if(target==typeof(DateTime))
            {
                var text=value as string;
                // The pattern allows only a date or an ISO timestamp, so other layouts fail here;
                // a month of 13 passes the pattern but fails TryParse below.
                if(text==null || !System.Text.RegularExpressions.Regex.IsMatch(text,@"^\d{4}-\d{2}-\d{2}(?:T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})?)?$")) throw InvalidResource("An ISO date is required.");
                DateTime date;
                // RoundtripKind keeps a trailing Z as UTC and an offset as local time; text with
                // neither stays Unspecified.
                if(!DateTime.TryParse(text,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out date)) throw InvalidResource("Invalid calendar date.");
                return date;
            }
            if(target.IsPrimitive || target==typeof(decimal))
            {
                // These are the numeric types that JavaScriptSerializer produces for JSON numbers.
                if(!(value is int) && !(value is long) && !(value is decimal) && !(value is double)) throw InvalidResource("A number is required.");
                decimal number;
                // A double beyond the decimal range is the same range error.
                try{number=Convert.ToDecimal(value,System.Globalization.CultureInfo.InvariantCulture);}
                catch(OverflowException){throw InvalidResource("Number is outside the SDK range.");}
                // Integral targets need a whole value: 3.0 sent for an int becomes 3, while 2.5 is
                // rejected.
                if(target!=typeof(decimal) && target!=typeof(double) && target!=typeof(float) && decimal.Truncate(number)!=number) throw InvalidResource("An integer is required.");
                // The decimal is narrowed here, so 300 sent for a byte ends as a range error
                // rather than being wrapped.
                try{return Convert.ChangeType(number,target,System.Globalization.CultureInfo.InvariantCulture);}
                catch(Exception){throw InvalidResource("Number is outside the SDK range.");}
            }
            if(target.FullName=="Sage.Peachtree.API.EntityReference" || (target.IsGenericType && target.GetGenericTypeDefinition().FullName=="Sage.Peachtree.API.EntityReference`1"))
            {
                var reference=value as System.Collections.Generic.Dictionary<string,object>;
                object idObject;
                string idText;
                Guid id;
                // The body must be exactly {"id": "<guid>"}; extra keys, a non-string id or the
                // empty GUID are all rejected.
                if(reference==null || reference.Count!=1 || !reference.TryGetValue("id",out idObject) || (idText=idObject as string)==null || !Guid.TryParse(idText,out id) || id==Guid.Empty) throw InvalidResource("A referenced record GUID is required.");
                var api=PublicApi(request.Company);
                // A non-generic EntityReference carries no entity type, so InventoryItem is used
                // as its target.
                var entityType=target.IsGenericType?target.GetGenericArguments()[0]:api.GetType("Sage.Peachtree.API.InventoryItem",true);
                var instance=CreateResourceReference(entityType,id);
                // Loading checks that the record exists in this company before the reference is
                // returned.
                try{InvokeApi(instance,"Load",request.Company);}
                catch(Exception){throw InvalidResource("Referenced record does not exist or is unavailable.");}
                return instance;
            }
            if(target.FullName=="Sage.Peachtree.API.PaymentTerms") return CreatePaymentTerms(value,request.Company);
            if(target.FullName=="Sage.Peachtree.API.Contact")
            {
                var values=value as System.Collections.Generic.Dictionary<string,object>;
                if(values!=null)
                {
                    // Only a dictionary creates a contact, and it is added to request.Record; any
                    // other value falls through to the unsupported-type error.
                    var contact=InvokeApi(request.Record,"AddContact");
                    ApplyResource(new ResourceWriteDto{Company=request.Company,Record=contact,Data=values,Depth=request.Depth+1});
                    return contact;
                }
            }
            throw InvalidResource("Unsupported writable SDK type: "+target.Name);
        }
        private static object CreatePaymentTerms(object value,object company)
        {
            // The array order must match the parameter order of the factory's Create method,
            // because arguments are bound by position.
            string[] names={"paymentTimeFrame","dueDays","useDiscounts","discountDays","discountPercent","creditLimit","chargeInterest"};
            var terms=value as System.Collections.Generic.Dictionary<string,object>;
            // Exactly these seven keys are required, so both missing and extra keys fail.
            if(terms==null || terms.Count!=names.Length || System.Linq.Enumerable.Any(names,name=>!terms.ContainsKey(name))) throw InvalidResource("All payment terms fields are required.");
            var factory=ApiProperty(ApiProperty(company,"Factories"),"PaymentTermsFactory");
            // Single throws if there is not exactly one Create overload with seven parameters.
            var method=System.Linq.Enumerable.Single(PublicApiType(factory.GetType()).GetMethods(),candidate=>candidate.Name=="Create" && candidate.GetParameters().Length==names.Length);
            var request=new ResourceWriteDto{Company=company,Record=factory};
            var arguments=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(method.GetParameters(),(parameter,index)=>ConvertResourceValue(terms[names[index]],parameter.ParameterType,request)));
            return method.Invoke(factory,arguments);
        }
        private static void SetDefaultContactName(object entity,string property)
        {
            var contact=ApiProperty(entity,property);
            // A blank or whitespace CompanyName on the contact is filled with the owning entity's
            // Name; a value that is already set is kept.
            if(string.IsNullOrWhiteSpace((string)ApiProperty(contact,"CompanyName"))) PublicApiType(contact.GetType()).GetProperty("CompanyName").SetValue(contact,ApiProperty(entity,"Name"),null);
        }
        private static System.Collections.Generic.IEnumerable<PropertyInfo> ResourceProperties(Type type)
        {
            // Readable, non-indexed properties are kept, minus manifest technical ones and Key on
            // entities; for duplicate names the first is kept, and ordinal sorting gives a stable
            // order.
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(property=>property.GetGetMethod()!=null && property.GetIndexParameters().Length==0 && !ResourceManifest.TechnicalProperties.Contains(property.Name)).Where(property=>property.Name!="Key" || !type.Assembly.GetType("Sage.Peachtree.API.Entity",true).IsAssignableFrom(type)).GroupBy(property=>property.Name).Select(group=>group.First()).OrderBy(property=>property.Name,System.StringComparer.Ordinal);
        }
        private static Type PublicApiType(Type type)
        {
            // Walks up from a runtime type that may be non-public to its first public base in the
            // SDK assembly whose namespace is accepted, so reflection sees only the public
            // surface.
            for(var current=type;current!=null;current=current.BaseType) if((current.IsPublic || current.IsNestedPublic) && current.Assembly.GetName().Name=="Sage.Peachtree.API" && (current.Namespace=="Sage.Peachtree.API" || current.Namespace.StartsWith(ApiPrefix,StringComparison.Ordinal))) return current;
            throw InvalidResource("Unexpected SDK object type: "+type.Name);
        }
        private static object ApiProperty(object value,string name)
        {
            // Only the public SDK type is searched, so members that exist only on a derived
            // runtime type are reported as missing.
            var property=System.Linq.Enumerable.FirstOrDefault(PublicApiType(value.GetType()).GetProperties(BindingFlags.Instance | BindingFlags.Public),candidate=>candidate.Name==name);
            if(property==null || property.GetGetMethod()==null || property.GetIndexParameters().Length!=0) throw InvalidResource("Missing public SDK property: "+name);
            return property.GetValue(value,null);
        }
        private static object InvokeApi(object value,string name,params object[] arguments)
        {
            // Chooses the first method whose name and argument count match and where each non-null
            // argument fits its parameter type; a null argument matches any parameter.
            var method=System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(PublicApiType(value.GetType()).GetMethods(BindingFlags.Instance | BindingFlags.Public),candidate=>candidate.Name==name && candidate.GetParameters().Length==arguments.Length && System.Linq.Enumerable.All(System.Linq.Enumerable.Select(candidate.GetParameters(),(parameter,index)=>arguments[index]==null || parameter.ParameterType.IsInstanceOfType(arguments[index])),matches=>matches)));
            if(method==null) throw InvalidResource("Missing public SDK method: "+name);
            return method.Invoke(value,arguments);
        }
        /// <summary>
        /// Reads the record's Key.Guid; the unboxing cast requires that Guid holds a System.Guid.
        /// </summary>
        private static Guid EntityId(object record){return (Guid)ApiProperty(ApiProperty(record,"Key"),"Guid");}
        private static object CreateResourceReference(Type entityType,Guid id)
        {
            var reference=entityType.Assembly.GetType("Sage.Peachtree.API.EntityReference",true);
            var method=System.Linq.Enumerable.Single(reference.GetMethods(BindingFlags.Static | BindingFlags.Public),candidate=>candidate.Name=="Create" && candidate.IsGenericMethodDefinition);
            // Calls the static generic EntityReference.Create<T>(Guid) with T set to entityType.
            return method.MakeGenericMethod(entityType).Invoke(null,new object[]{id});
        }
        private static Exception RootException(Exception exception)
        {
            while(exception is TargetInvocationException && exception.InnerException!=null) exception=exception.InnerException;
            return exception;
        }
        private static string ResourceField(string name)
        {
            // The leading capital run is lowercased: "Name" becomes "name", "GLAccount" becomes
            // "glAccount", "URL" becomes "url", and "ID" alone maps to "code".
            return name=="ID"?"code":System.Text.RegularExpressions.Regex.Replace(name,@"^[A-Z]+(?=[A-Z][a-z]|$)|^[A-Z]",match=>match.Value.ToLowerInvariant());
        }
        private static BridgeException InvalidResource(string message)
        {
            return new BridgeException("InvalidResourceData",message);
        }
    }
}
