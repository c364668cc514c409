// Stand-in for the Melmedex Study host: the study (Simulation) with its user objects, extensions,
// rules (StateProvider), property metadata, validity messages, feature flags and configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataSpecs.DataRelations;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Events;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Modeler;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Specs;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Core.Modeler
{
    public class NavigationManager
    {
        private readonly HashSet<UserObject> _notNavigable = new();

        public void RegisterObjectNotNavigable(UserObject item) => _notNavigable.Add(item);
    }
}

namespace Melmedex.Study.Core
{
    public class PersistentId
    {
        public string Id { get; init; }
    }

    /// <summary>A study: holds user objects, gives them ids, attaches extensions and runs the rules.</summary>
    public class Simulation
    {
        private readonly Dictionary<uint, UserObject> _objects = new();
        private uint _nextId = 1;

        public Simulation()
        {
            CurrentContext.AsQueryContext = new QueryContext { Project = this };
        }

        public StateProvider StateProvider { get; } = new StateProvider();

        public NavigationManager NavigationManager { get; } = new NavigationManager();

        public UserObject Find(uint databaseId) => _objects.GetValueOrDefault(databaseId);

        public PersistentId GetPersistentId(DataReference reference) => new() { Id = $"UO-{reference.DatabaseId:D6}" };

        /// <summary>Adds an object under a parent (or at the root), attaching the extensions declared for its type that it lacks.</summary>
        public T Add<T>(T item, UserObject parent = null) where T : UserObject
        {
            item.DatabaseId = _nextId++;
            item.Simulation = this;
            item.Parent = parent;
            parent?.Children.Add(item);
            _objects[item.DatabaseId] = item;

            foreach (var extensionType in ExtensionTypesFor(item.GetType()).Where(t => !item.GetAllExtensions().ContainsKey(t.Name)))
            {
                item.AddExtensionObject(extensionType.Name, (ExtensionObject)Activator.CreateInstance(extensionType));
            }

            item.AfterObjectCreatedOrDuplicatedAndAddedToDatabase();
            if (parent != null)
            {
                StateProvider.RunObjectRules(StateProvider.ObjectAssociatedWithRules, item);
            }

            return item;
        }

        public void Delete(UserObject item)
        {
            StateProvider.RunObjectRules(StateProvider.AboutToBeRemovedFromDatabaseRules, item);
            item.Parent?.Children.Remove(item);
            Forget(item);
        }

        /// <summary>Resets the project: announces it, then drops every object.</summary>
        public void ResetProject()
        {
            EventManager.FrameworkInstance.Publish(ApplicationEvents.ProjectAboutToReset);
            foreach (var item in _objects.Values.ToList())
            {
                item.Simulation = null;
            }
            _objects.Clear();
        }

        private void Forget(UserObject item)
        {
            _objects.Remove(item.DatabaseId);
            item.Simulation = null;
            item.Children.ForEach(Forget);
        }

        // Extensions marked [DoNotDuplicate] are per-instance data that their owner creates itself.
        private static IEnumerable<Type> ExtensionTypesFor(Type itemType) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name.StartsWith("Melmedex"))
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(ExtensionObject).IsAssignableFrom(t) && !t.IsAbstract
                            && t.GetCustomAttribute<DoNotDuplicateAttribute>() == null
                            && t.GetCustomAttributes<ExtensionForBehaviorsAttribute>().Any(a => a.Types.Contains(itemType)));
    }
}

namespace Melmedex.Study.Core.Specs
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ExtensionForBehaviorsAttribute : Attribute
    {
        public ExtensionForBehaviorsAttribute(params Type[] types) => Types = types;

        public Type[] Types { get; }
    }
}

namespace Melmedex.Core.DataSpecs.DataRelations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DoNotDuplicateAttribute : Attribute
    {
    }
}

namespace Melmedex.Study.Core.Objects
{
    /// <summary>An object of the study.</summary>
    public class UserObject : PropertyObject
    {
        public uint DatabaseId { get; internal set; }

        public string Name { get; set; }

        public string DisplayText => Name ?? GetType().Name;

        internal UserObject Parent { get; set; }

        internal List<UserObject> Children { get; } = new();

        internal Simulation Simulation { get; set; }

        public Simulation GetSimulation() => Simulation;

        public DataReference GetDataReference() => new(Simulation, DatabaseId);

        public UserObject GetParentForCurrentPath() => Parent;

        /// <summary>The scope of the physics definition holding this object, or null.</summary>
        public IExecutionScope GetExecutionScope()
        {
            for (var item = this; item != null; item = item.Parent)
            {
                if (item is PhysicsDefinition physics)
                {
                    return physics;
                }
            }
            return null;
        }

        public PhysicsDefinition GetSolution() => GetExecutionScope() as PhysicsDefinition;

        public IEnumerable<T> GetChildObjects<T>(GetObjectsFlags flags)
        {
            var deep = (flags & (GetObjectsFlags.Recursive | GetObjectsFlags.UnlimitedSameTypeRef)) != 0;
            foreach (var child in Children.Where(c => flags.HasFlag(GetObjectsFlags.IncludeSuppressed) || !c.IsSuppressed))
            {
                if (child is T match)
                {
                    yield return match;
                }
                if (deep)
                {
                    foreach (var descendant in child.GetChildObjects<T>(flags))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        protected internal virtual void AfterObjectCreatedOrDuplicatedAndAddedToDatabase()
        {
        }

        protected internal override void ReportPropertyModified(string propertyName) =>
            Simulation?.StateProvider.FirePropertyModified(this, propertyName);
    }

    /// <summary>An extension of an object; its changes are reported on the extended object as "Type.Property".</summary>
    public abstract class ExtensionObject : PropertyObject
    {
        public string ExtensionName { get; internal set; }

        public PropertyObject ExtendedObject { get; internal set; }

        protected internal override void ReportPropertyModified(string propertyName) =>
            ExtendedObject?.ReportPropertyModified($"{GetType().Name}.{propertyName}");
    }
}

namespace Melmedex.Study.Core.State
{
    public enum StateMessageLevel { Error }

    public class PropertyMessage
    {
        public PropertyMessage(string propertyName, Message message, StateMessageLevel level)
        {
            PropertyName = propertyName;
            Message = message;
            Level = level;
        }

        public string PropertyName { get; }
        public Message Message { get; }
        public StateMessageLevel Level { get; }

        public override string ToString() => $"{Level} {PropertyName}: {Message}";
    }

    public interface IValidityRuleStateInformation
    {
        void AddStateMessage(PropertyMessage message);
    }

    public delegate void ValidityRule(UserObject item, IValidityRuleStateInformation state);

    public class PropertyModifiedPredicateArgs
    {
        public UserObject Item { get; init; }
        public string PropertyName { get; init; }
    }

    public class UserObjectRuleArgs
    {
        public UserObject Item { get; init; }
    }

    public class UserObjectWithTagsRuleArgs : UserObjectRuleArgs
    {
    }

    public class RuleList<TArg, TAction> : List<(Predicate<TArg> When, TAction Then)>
    {
        public void Add(Predicate<TArg> when, TAction then) => Add((when, then));
    }

    public class PropertyMetadata
    {
        public Func<UserObject, string, bool> VisibilityRule { get; set; }
        public Func<UserObject, string, bool> ReadOnlyRule { get; set; }
    }

    public class TypeMetadata
    {
        internal Dictionary<string, PropertyMetadata> Properties { get; } = new();

        public PropertyMetadata GetExtensionPropertyMetadata<TExtension, TProperty>(Expression<Func<TExtension, TProperty>> property)
        {
            var name = $"{typeof(TExtension).Name}.{((MemberExpression)property.Body).Member.Name}";
            return Properties.TryGetValue(name, out var metadata) ? metadata : Properties[name] = new PropertyMetadata();
        }
    }

    /// <summary>The host's rule registry and the questions the host asks of it.</summary>
    public class StateProvider
    {
        private readonly Dictionary<Type, TypeMetadata> _metadata = new();

        public RuleList<PropertyModifiedPredicateArgs, Action<UserObjectRuleArgs>> PropertyModifiedRules { get; } = new();
        public RuleList<UserObject, Action<UserObjectWithTagsRuleArgs>> ObjectAssociatedWithRules { get; } = new();
        public RuleList<UserObject, Action<UserObjectWithTagsRuleArgs>> AboutToBeRemovedFromDatabaseRules { get; } = new();
        public RuleList<UserObject, ValidityRule> ValidityRules { get; } = new();

        public TypeMetadata GetTypeMetadata<T>() =>
            _metadata.TryGetValue(typeof(T), out var metadata) ? metadata : _metadata[typeof(T)] = new TypeMetadata();

        public bool IsPropertyVisible(UserObject item, string property) =>
            FindMetadata(item, property)?.VisibilityRule?.Invoke(item, property) ?? true;

        public bool IsPropertyReadOnly(UserObject item, string property) =>
            FindMetadata(item, property)?.ReadOnlyRule?.Invoke(item, property) ?? false;

        public List<PropertyMessage> GetValidityMessages(UserObject item)
        {
            var state = new ValidityState();
            foreach (var (when, then) in ValidityRules.Where(rule => rule.When(item)))
            {
                then(item, state);
            }
            return state.Messages;
        }

        internal void FirePropertyModified(UserObject item, string propertyName)
        {
            var args = new PropertyModifiedPredicateArgs { Item = item, PropertyName = propertyName };
            foreach (var (when, then) in PropertyModifiedRules.Where(rule => rule.When(args)))
            {
                then(new UserObjectRuleArgs { Item = item });
            }
        }

        internal void RunObjectRules(RuleList<UserObject, Action<UserObjectWithTagsRuleArgs>> rules, UserObject item)
        {
            foreach (var (when, then) in rules.Where(rule => rule.When(item)))
            {
                then(new UserObjectWithTagsRuleArgs { Item = item });
            }
        }

        private PropertyMetadata FindMetadata(UserObject item, string property)
        {
            for (var type = item.GetType(); type != null; type = type.BaseType)
            {
                if (_metadata.TryGetValue(type, out var metadata) && metadata.Properties.TryGetValue(property, out var found))
                {
                    return found;
                }
            }
            return null;
        }

        private class ValidityState : IValidityRuleStateInformation
        {
            public List<PropertyMessage> Messages { get; } = new();

            public void AddStateMessage(PropertyMessage message) => Messages.Add(message);
        }
    }
}

namespace Melmedex.Utilities
{
    public class FeatureState
    {
        public bool IsEnabled { get; init; }
    }

    /// <summary>Feature flags: every feature is off until the host turns it on.</summary>
    public class Features
    {
        private readonly HashSet<string> _enabled = new();

        public static Features Current { get; } = new Features();

        public FeatureState GetFeatureState(string name) => new() { IsEnabled = _enabled.Contains(name) };

        public void SetFeatureState(string name, bool enabled)
        {
            if (enabled) _enabled.Add(name);
            else _enabled.Remove(name);
        }
    }

    public class VersionInfo
    {
        public string VersionString { get; init; }
    }

    public class ApplicationConfiguration
    {
        public static ApplicationConfiguration DefaultConfiguration { get; } = new()
        {
            VersionInfo = new VersionInfo { VersionString = typeof(ApplicationConfiguration).Assembly.GetName().Version?.ToString() }
        };

        public VersionInfo VersionInfo { get; init; }
    }
}

namespace Melmedex.Study.Core.Utilities
{
    public static class DoubleComparator
    {
        public static bool Equals(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;
    }
}
