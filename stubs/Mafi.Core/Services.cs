// Stand-in for the host game's dependency injection and localization (Mafi.Core assembly).
// Not the game's code: written from the calls the mod in src/ makes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mafi
{
    /// <summary>Collects registrations; the host builds the resolver once all are in.</summary>
    public sealed class DependencyResolverBuilder
    {
        private readonly Dictionary<Type, DependencyResolver.Registration> m_registrations = new();

        public Registrator<T> RegisterDependency<T>() where T : class => new Registrator<T>(this);

        /// <summary>Stand-in only: an already built object, resolvable as its own type and every
        /// base type and interface.</summary>
        public void RegisterInstance(object instance)
        {
            var reg = new DependencyResolver.Registration(instance.GetType()) { Instance = instance };
            for (Type t = instance.GetType(); t != null && t != typeof(object); t = t.BaseType) m_registrations[t] = reg;
            foreach (Type i in instance.GetType().GetInterfaces()) m_registrations[i] = reg;
        }

        public DependencyResolver BuildResolver() => new DependencyResolver(new Dictionary<Type, DependencyResolver.Registration>(m_registrations));

        public readonly struct Registrator<T> where T : class
        {
            private readonly DependencyResolverBuilder m_builder;
            internal Registrator(DependencyResolverBuilder builder) { m_builder = builder; }
            public void AsSelf() => m_builder.m_registrations[typeof(T)] = new DependencyResolver.Registration(typeof(T));
        }
    }

    /// <summary>Builds each registered type once, by constructor injection.</summary>
    public sealed class DependencyResolver
    {
        internal sealed class Registration
        {
            public readonly Type Implementation;
            public object Instance;
            public Registration(Type implementation) { Implementation = implementation; }
        }

        private readonly Dictionary<Type, Registration> m_registrations;
        internal DependencyResolver(Dictionary<Type, Registration> registrations) { m_registrations = registrations; }

        public T Resolve<T>() => (T)resolve(typeof(T), new HashSet<Type>());

        public Option<object> TryResolve(Type type) =>
            m_registrations.ContainsKey(type) ? Option<object>.Create(resolve(type, new HashSet<Type>())) : Option<object>.None;

        private object resolve(Type type, HashSet<Type> building)
        {
            if (!m_registrations.TryGetValue(type, out Registration reg))
                throw new InvalidOperationException($"Type '{type.FullName}' is not registered.");
            if (reg.Instance != null) return reg.Instance;
            if (!building.Add(reg.Implementation))
                throw new InvalidOperationException($"Cyclic dependency on '{reg.Implementation.FullName}'.");
            var ctor = reg.Implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException($"Type '{reg.Implementation.FullName}' has no public constructor.");
            object[] args = ctor.GetParameters().Select(p => resolve(p.ParameterType, building)).ToArray();
            reg.Instance = ctor.Invoke(args);
            return reg.Instance;
        }
    }
}

namespace Mafi.Localization
{
    public static class LocalizationManager
    {
        public static string CurrentLanguage { get; set; } = "en";

        /// <summary>A string that is shown as given, whatever the current language (the key is not kept).</summary>
        public static LocStr CreateAlreadyLocalizedStr(string key, string text) => new LocStr(text);
    }

    public readonly struct LocStr
    {
        public readonly string TranslatedString;
        public LocStr(string translatedString) { TranslatedString = translatedString ?? ""; }
        public LocStrFormatted AsFormatted => new LocStrFormatted(TranslatedString);
        public override string ToString() => TranslatedString ?? "";
    }

    public readonly struct LocStrFormatted
    {
        public static readonly LocStrFormatted Empty = new LocStrFormatted("");
        public readonly string Value;
        public LocStrFormatted(string value) { Value = value ?? ""; }
        public override string ToString() => Value ?? "";
    }
}
