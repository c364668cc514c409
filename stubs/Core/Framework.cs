// Stand-in for the Melmedex Study host: the core framework (events, messages, specs, property objects,
// data references, the query context and expressions). Not the host itself; only what the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Melmedex.Core.Events
{
    public interface IEvent
    {
        string Name { get; }
    }

    public interface IEventObserver
    {
        void Receive(IEvent eventInfo);
    }

    public interface IEventFilter
    {
        bool IsMatch(IEvent eventInformation);
    }

    public class NamedEvent : IEvent
    {
        public NamedEvent(string name) => Name = name;

        public string Name { get; }
    }

    public static class ApplicationEvents
    {
        public static readonly IEvent ProjectAboutToReset = new NamedEvent(nameof(ProjectAboutToReset));
    }

    /// <summary>Delivers a published event to every observer whose filter matches it.</summary>
    public class EventManager
    {
        private readonly List<(IEventObserver Observer, IEventFilter Filter)> _subscriptions = new();

        public static EventManager FrameworkInstance { get; } = new EventManager();

        public void Subscribe(IEventObserver observer, IEventFilter filter) => _subscriptions.Add((observer, filter));

        public void Publish(IEvent eventInfo)
        {
            foreach (var (observer, filter) in _subscriptions.Where(s => s.Filter.IsMatch(eventInfo)))
            {
                observer.Receive(eventInfo);
            }
        }
    }
}

namespace Melmedex.Core.Locale
{
    public class Message
    {
        public string Text { get; private set; }

        public static Message Format(string format, params object[] args) => new Message { Text = string.Format(format, args) };

        public override string ToString() => Text;
    }
}

namespace Melmedex.Core.DataSpecs
{
    public enum ExposureLevel { Hidden, Basic, Public }

    public enum LicenseMode { DesignerModel }

    public enum SpecUsage { RunTime }

    public enum SpecAccess { ReadWrite }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExtensibleSpecAttribute : Attribute
    {
        public ExposureLevel Exposure { get; set; }
        public string Label { get; set; }
        public LicenseMode License { get; set; }
        public bool IsPersistent { get; set; } = true;
        public string Feature { get; set; }
        public string TypeCategory { get; set; }
        public string Kind { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SpecAttribute : Attribute
    {
        public ExposureLevel Exposure { get; set; }
        public SpecUsage Usage { get; set; }
        public SpecAccess Access { get; set; }
        public string Label { get; set; }
        public bool IsParameterizable { get; set; }
        public string QuantityName { get; set; }
        public bool IsPersistent { get; set; } = true;
        public string Feature { get; set; }
    }
}

namespace Melmedex.Core.DataModel
{
    using Melmedex.Study.Core;

    /// <summary>Reference to an object of a study by its database id.</summary>
    public class DataReference
    {
        private readonly Simulation _simulation;

        public DataReference(Simulation simulation, uint databaseId)
        {
            _simulation = simulation;
            DatabaseId = databaseId;
        }

        public uint DatabaseId { get; }

        public bool TryBind<T>(out T item) where T : class
        {
            item = _simulation?.Find(DatabaseId) as T;
            return item != null;
        }
    }
}

namespace Melmedex.Core.DataModel.DataObjects
{
    using Melmedex.Study.Core.Objects;

    /// <summary>An object with named properties and extensions whose changes are reported to the host.</summary>
    public abstract class PropertyObject
    {
        private readonly Dictionary<string, ExtensionObject> _extensions = new();

        public bool IsSuppressed { get; set; }

        public void AddExtensionObject(string name, ExtensionObject extension)
        {
            extension.ExtensionName = name;
            extension.ExtendedObject = this;
            _extensions[name] = extension;
        }

        public T GetExtensionByType<T>() where T : ExtensionObject => _extensions.Values.OfType<T>().FirstOrDefault();

        public Dictionary<string, ExtensionObject> GetAllExtensions() => _extensions;

        public IEnumerable<KeyValuePair<string, ExtensionObject>> GetAllExtensionsUnsuppressed() =>
            _extensions.Where(extension => !extension.Value.IsSuppressed);

        /// <summary>Answers for own properties and for "ExtensionTypeName.Property".</summary>
        public bool HasProperty(string name)
        {
            var dot = name.IndexOf('.');
            if (dot < 0)
            {
                return GetType().GetProperty(name) != null;
            }

            var extension = _extensions.Values.FirstOrDefault(e => e.GetType().Name == name[..dot]);
            return extension != null && extension.HasProperty(name[(dot + 1)..]);
        }

        public object GetProperty(string name) => GetType().GetProperty(name).GetValue(this);

        public void SetProperty(string name, object value) => GetType().GetProperty(name).SetValue(this, value);

        protected void SetPropertyAndFireEvent<T>(ref T field, T value, Expression<Func<T>> property, Action callback = null)
        {
            field = value;
            callback?.Invoke();
            ReportPropertyModified(((MemberExpression)property.Body).Member.Name);
        }

        protected internal abstract void ReportPropertyModified(string propertyName);
    }
}

namespace Melmedex.Core.Commands
{
    using Melmedex.Study.Core;

    public class QueryContext
    {
        public Simulation Project { get; set; }
    }

    public static class CurrentContext
    {
        public static QueryContext AsQueryContext { get; set; } = new QueryContext();
    }
}

namespace Melmedex.Core.Expressions
{
    /// <summary>A value that may be given as an expression; here the value itself.</summary>
    public class Expression<T>
    {
        public Expression(T value) => Value = value;

        public T Value { get; }
    }
}
