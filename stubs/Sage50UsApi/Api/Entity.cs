// Stand-in for the US edition SDK's record model: every object keeps its values in the record that
// the company files hold (see Company.cs); Entity is a stored record with a Key, EntityReference<T>
// points at one by its Guid, ObjectList<T> is a list held inside a record (lines, contacts, ...).
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Sage.Peachtree.API
{
    public abstract class DataObject
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.Ordinal);
        internal Company Owner;

        protected T Get<T>([CallerMemberName] string name = null) => (T)Read(Values.TryGetValue(name, out var value) ? value : null, typeof(T));

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            Values[name] = value is DataObject data ? data.Values
                : value is EntityReference reference ? (reference.Guid == Guid.Empty ? null : reference.Guid.ToString("D"))
                : value is DateTime date ? date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
                : value is Enum ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
                : value;
        }

        /// <summary>A nested object that always exists, such as a contact's address.</summary>
        protected T Child<T>([CallerMemberName] string name = null) where T : DataObject, new()
        {
            if (!(Values.TryGetValue(name, out var value) && value is Dictionary<string, object> values)) Values[name] = values = new Dictionary<string, object>(StringComparer.Ordinal);
            return new T { Values = values, Owner = Owner };
        }

        protected ObjectList<T> Children<T>([CallerMemberName] string name = null) where T : DataObject, new()
        {
            if (!(Values.TryGetValue(name, out var value) && value is List<object> rows)) Values[name] = rows = value is IEnumerable items ? items.Cast<object>().ToList() : new List<object>();
            return new ObjectList<T>(rows, Owner);
        }

        private object Read(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null) return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            if (typeof(DataObject).IsAssignableFrom(target))
            {
                var data = (DataObject)Activator.CreateInstance(target);
                data.Values = (Dictionary<string, object>)value;
                data.Owner = Owner;
                return data;
            }
            if (typeof(EntityReference).IsAssignableFrom(target)) return EntityReference.Make(target.GetGenericArguments()[0], Guid.Parse((string)value));
            if (target == typeof(DateTime)) return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public abstract class Entity : DataObject
    {
        public EntityReference Key => EntityReference.Make(GetType(), KeyGuid);

        /// <summary>A record that was never saved cannot be deleted.</summary>
        public bool IsDeleteAllowed => Owner.Store.Exists(this);

        /// <summary>Records can be saved while the company folder is writable.</summary>
        public bool IsSaveAllowed => Owner.Store.Writable;

        public virtual void Validate() { }

        public void Save()
        {
            if (!IsSaveAllowed) throw new InvalidOperationException(GetType().Name + " cannot be saved.");
            Validate();
            OnSave();
            Owner.Store.Save(this);
        }

        public void Delete()
        {
            if (!IsDeleteAllowed) throw new InvalidOperationException(GetType().Name + " cannot be deleted.");
            Owner.Store.Delete(this);
        }

        internal Guid KeyGuid => Guid.Parse((string)Values["Key"]);

        internal virtual void OnCreate() { }

        internal virtual void OnSave() { }

        /// <summary>The referenced record must exist in this company.</summary>
        internal T Require<T>(EntityReference<T> reference, string what) where T : Entity, new()
        {
            if (reference == null) throw new ValidationException(what + " is required.");
            try { return reference.Load(Owner); }
            catch (RecordNotFoundException error) { throw new ValidationException(what + ": " + error.Message); }
        }
    }

    public abstract class EntityReference
    {
        internal EntityReference(Guid guid) => Guid = guid;

        public Guid Guid { get; }

        public static EntityReference<T> Create<T>(Guid guid) where T : Entity, new() => new EntityReference<T>(guid);

        public override string ToString() => Guid.ToString("D");

        internal static EntityReference Make(Type entityType, Guid guid)
            => (EntityReference)Activator.CreateInstance(typeof(EntityReference<>).MakeGenericType(entityType), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { guid }, null);
    }

    public sealed class EntityReference<T> : EntityReference where T : Entity, new()
    {
        internal EntityReference(Guid guid) : base(guid) { }

        public T Load(Company company) => company.Store.Load<T>(Guid);
    }

    public sealed class ObjectList<T> : IEnumerable<T> where T : DataObject, new()
    {
        private readonly List<object> _rows;
        private readonly Company _company;

        internal ObjectList(List<object> rows, Company company)
        {
            _rows = rows;
            _company = company;
        }

        internal T Add()
        {
            var item = new T { Owner = _company };
            _rows.Add(item.Values);
            return item;
        }

        public IEnumerator<T> GetEnumerator()
            => _rows.OfType<Dictionary<string, object>>().Select(values => new T { Values = values, Owner = _company }).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
