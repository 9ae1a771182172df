// Stands in for System.ComponentModel.Composition.Registration.RegistrationBuilder (absent in Mono):
// only ForTypesDerivedFrom<T>().Export<T>().SetCreationPolicy(..), as a ReflectionContext for AssemblyCatalog.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.ComponentModel.Composition.Registration
{
    /// <summary>
    /// Convention-based exports: a type matching a rule is seen by MEF as carrying
    /// [Export(typeof(T))] and [PartCreationPolicy(..)]. A type that already has an Export
    /// attribute keeps its own attributes, as with the framework's builder.
    /// </summary>
    public class RegistrationBuilder : ReflectionContext
    {
        private readonly List<PartBuilder> _rules = new List<PartBuilder>();

        public PartBuilder ForTypesDerivedFrom<T>()
        {
            var rule = new PartBuilder(t => t != typeof(T) && typeof(T).IsAssignableFrom(t));
            _rules.Add(rule);
            return rule;
        }

        public override Assembly MapAssembly(Assembly assembly)
        {
            return assembly;
        }

        public override TypeInfo MapType(TypeInfo type)
        {
            if (type is ConventionType || !type.IsClass || type.IsAbstract)
            {
                return type;
            }

            var attributes = new List<Attribute>();
            foreach (var rule in _rules.Where(r => r.Matches(type)))
            {
                attributes.AddRange(rule.Attributes());
            }

            if (attributes.Count == 0 || type.IsDefined(typeof(ExportAttribute), false))
            {
                return type;
            }

            if (type.IsDefined(typeof(PartCreationPolicyAttribute), false))
            {
                attributes.RemoveAll(a => a is PartCreationPolicyAttribute);
            }
            else
            {
                // One policy per part: the first rule's wins.
                var policies = attributes.OfType<PartCreationPolicyAttribute>().Skip(1).ToList();
                attributes.RemoveAll(a => policies.Contains(a));
            }

            return new ConventionType(type, attributes);
        }

        /// <summary>
        /// The type as MEF sees it: the real type plus the attributes the rules give it.
        /// </summary>
        private sealed class ConventionType : TypeDelegator
        {
            private readonly List<Attribute> _added;

            public ConventionType(Type type, List<Attribute> added) : base(type)
            {
                _added = added;
            }

            public override object[] GetCustomAttributes(bool inherit)
            {
                return typeImpl.GetCustomAttributes(inherit).Concat(_added).ToArray();
            }

            public override object[] GetCustomAttributes(Type attributeType, bool inherit)
            {
                var found = typeImpl.GetCustomAttributes(attributeType, inherit)
                    .Concat(_added.Where(attributeType.IsInstanceOfType)).ToList();
                var result = (object[])Array.CreateInstance(attributeType, found.Count);
                found.CopyTo(result);
                return result;
            }

            public override bool IsDefined(Type attributeType, bool inherit)
            {
                return typeImpl.IsDefined(attributeType, inherit) || _added.Any(attributeType.IsInstanceOfType);
            }

            public override IList<CustomAttributeData> GetCustomAttributesData()
            {
                return typeImpl.GetCustomAttributesData();
            }
        }
    }

    /// <summary>
    /// One rule: which types it applies to, what they export and with which creation policy.
    /// </summary>
    public class PartBuilder
    {
        private readonly Predicate<Type> _filter;
        private readonly List<Type> _exports = new List<Type>();
        private CreationPolicy? _policy;

        internal PartBuilder(Predicate<Type> filter)
        {
            _filter = filter;
        }

        public PartBuilder Export<T>()
        {
            _exports.Add(typeof(T));
            return this;
        }

        public PartBuilder SetCreationPolicy(CreationPolicy creationPolicy)
        {
            _policy = creationPolicy;
            return this;
        }

        internal bool Matches(Type type)
        {
            return _filter(type);
        }

        internal IEnumerable<Attribute> Attributes()
        {
            foreach (var export in _exports)
            {
                yield return new ExportAttribute(export);
            }

            if (_policy.HasValue)
            {
                yield return new PartCreationPolicyAttribute(_policy.Value);
            }
        }
    }
}
