/*
 * Builds an IMetadataView from assemblies already loaded in the process, using reflection.
 * Assemblies are indexed by simple name at construction. FindType resolves a type by assembly and
 * CLR name, describes its declared methods, constructors, fields and properties once as plain view
 * objects, and caches the result, including misses. Format spells each type in the
 * dependency-source form, so that EntryChecker can compare return, parameter, field and property
 * types as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Volund.Registry;

namespace Volund.Checking
{
    internal sealed class TypeView
    {
        internal string FullName;
        internal List<MethodView> Methods = new List<MethodView>();
        internal List<FieldView> Fields = new List<FieldView>();
        internal List<PropertyView> Properties = new List<PropertyView>();
        /// <summary>
        /// Native keeps the reflection object behind each view (the Type, method, constructor,
        /// field or property), which EntryChecker passes into Ok results.
        /// </summary>
        internal object Native;
    }

    internal sealed class MethodView
    {
        internal string Name;
        internal bool IsStatic;
        internal string ReturnType;
        internal List<ParamSig> Parameters = new List<ParamSig>();
        internal object Native;
        /// <summary>
        /// Constructors are also stored as MethodViews, named '.ctor' with return type 'void', so
        /// method dependencies address them that way.
        /// </summary>
        internal string Signature => MethodDependency.Signature(IsStatic ? "static" : "instance", ReturnType, Name, Parameters);
    }

    internal sealed class FieldView
    {
        internal string Name;
        internal bool IsStatic;
        internal string Type;
        /// <summary>
        /// True for const fields; CheckField requires this when a dependency fingerprints a
        /// constant.
        /// </summary>
        internal bool Literal;
        internal object Native;
        internal string Describe => (IsStatic ? "static " : "instance ") + Type + " " + Name;
    }

    internal sealed class PropertyView
    {
        internal string Name;
        internal bool IsStatic;
        internal string Type;
        internal bool HasGetter, HasSetter;
        internal object Native;
        internal string Describe => PropertyDependency.Describe(IsStatic ? "static" : "instance", Type, Name, HasGetter, HasSetter);
    }

    /// <summary>The normal metadata view: the assemblies the process loaded, and nothing from disk.</summary>
    internal sealed class ReflectionView : IMetadataView
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        private readonly Dictionary<string, Assembly> _assemblies = new Dictionary<string, Assembly>();
        private readonly Dictionary<string, TypeView> _types = new Dictionary<string, TypeView>();

        /// <summary>
        /// The first assembly seen with a given simple name wins and later ones are ignored. An
        /// assembly whose name cannot be read, or is null, is skipped.
        /// </summary>
        internal ReflectionView(IEnumerable<Assembly> assemblies)
        {
            foreach (var a in assemblies)
            {
                string name;
                try { name = a.GetName().Name; } catch { continue; }
                if (name != null && !_assemblies.ContainsKey(name)) _assemblies[name] = a;
            }
        }

        internal static ReflectionView FromLoadedAssemblies() => new ReflectionView(AppDomain.CurrentDomain.GetAssemblies());

        private Assembly GetAssembly(string name) => _assemblies.TryGetValue(name, out var a) ? a : null;

        /// <summary>
        /// Adds nothing when the named assembly is not indexed. When reading the module version id
        /// throws, the identity is still added with Mvid left unset.
        /// </summary>
        internal void RecordIdentity(GameIdentity game, string name)
        {
            var a = GetAssembly(name);
            if (a == null) return;
            var id = new AssemblyIdentity { Name = name };
            try { id.Mvid = a.ManifestModule.ModuleVersionId.ToString(); } catch { /* not everything has one */ }
            game.Assemblies.Add(id);
        }

        public bool HasAssembly(string assembly) => _assemblies.ContainsKey(assembly);

        public TypeView FindType(string assembly, string canonicalName)
        {
            // The key combines assembly and name, because the same type name can appear in
            // different assemblies.
            var key = assembly + "|" + canonicalName;
            if (_types.TryGetValue(key, out var t)) return t;

            // The name goes straight to Assembly.GetType, so nested types must be written with '+'
            // and the match is case-sensitive.
            var type = GetAssembly(assembly)?.GetType(canonicalName, throwOnError: false, ignoreCase: false);
            var view = type == null ? null : Describe(type);
            // Misses are cached as null too, so an absent type or assembly is looked up only once
            // per view.
            _types[key] = view;
            return view;
        }

        public IReadOnlyList<string> FindTypesBySimpleName(string assembly, string simpleName) => Array.Empty<string>();

        public bool? TypeUsesString(string assembly, string canonicalType, string literal) => null;

        private static TypeView Describe(Type t)
        {
            var view = new TypeView { FullName = Format(t), Native = t };

            // DeclaredOnly limits every list to members declared on the type itself, so an
            // inherited member is reported as missing on the derived type.
            foreach (var m in t.GetMethods(All))
            {
                var mv = new MethodView { Name = m.Name, IsStatic = m.IsStatic, ReturnType = FormatReturn(m.ReturnType), Native = m };
                foreach (var p in m.GetParameters()) mv.Parameters.Add(Param(p));
                view.Methods.Add(mv);
            }
            // Static constructors are left out; instance constructors keep the default IsStatic of
            // false.
            foreach (var c in t.GetConstructors(All).Where(c => !c.IsStatic))
            {
                var mv = new MethodView { Name = ".ctor", ReturnType = "void", Native = c };
                foreach (var p in c.GetParameters()) mv.Parameters.Add(Param(p));
                view.Methods.Add(mv);
            }

            foreach (var f in t.GetFields(All))
                view.Fields.Add(new FieldView { Literal = f.IsLiteral, Name = f.Name, IsStatic = f.IsStatic, Type = Format(f.FieldType), Native = f });

            foreach (var p in t.GetProperties(All))
            {
                // The true argument includes non-public accessors. Staticness comes from the
                // getter, or from the setter for a set-only property.
                var get = p.GetGetMethod(true);
                view.Properties.Add(new PropertyView
                {
                    Name = p.Name,
                    IsStatic = (get ?? p.GetSetMethod(true))?.IsStatic ?? false,
                    Type = Format(p.PropertyType),
                    HasGetter = get != null,
                    HasSetter = p.GetSetMethod(true) != null,
                    Native = p,
                });
            }

            return view;
        }

        private static ParamSig Param(ParameterInfo p)
        {
            var t = p.ParameterType;
            if (!t.IsByRef) return new ParamSig(Format(t), ParamMode.Value);
            // By-ref parameters are unwrapped to their element type with the mode kept separately;
            // for example, an out Int32 parameter becomes Format(Int32) with ParamMode.Out. IsOut
            // is tested before IsIn.
            var mode = p.IsOut ? ParamMode.Out : (p.IsIn ? ParamMode.In : ParamMode.Ref);
            return new ParamSig(Format(t.GetElementType()), mode);
        }

        /// <summary>
        /// Format drops by-ref, so a ref return is marked here with a 'ref ' prefix.
        /// </summary>
        private static string FormatReturn(Type t) => t.IsByRef ? "ref " + Format(t.GetElementType()) : Format(t);

        /// <summary>Dependency-source spelling. Generic arguments and element types go through Format too.</summary>
        internal static string Format(Type t)
        {
            // The recursive cases drop by-ref, give arrays one comma per extra dimension (rank 1
            // is '[]', rank 2 is '[,]'), add '*' for pointers, and use the bare name for generic
            // parameters.
            if (t.IsByRef) return Format(t.GetElementType());
            if (t.IsArray) return Format(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsPointer) return Format(t.GetElementType()) + "*";
            if (t.IsGenericParameter) return t.Name;
            // A constructed generic is its definition's spelling combined by TypeNames.Generic
            // with each argument's Format.
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
                return TypeNames.Generic(Format(t.GetGenericTypeDefinition()), t.GetGenericArguments().Select(Format));

            var stripped = TypeNames.StripArity(t.Name);
            // Nested types hang off their formatted declaring type with '+', so only the outermost
            // type's name passes through the namespace and alias step.
            if (t.IsNested && t.DeclaringType != null) return Format(t.DeclaringType) + "+" + stripped;
            var ns = t.Namespace;
            return TypeNames.Alias(string.IsNullOrEmpty(ns) ? stripped : ns + "." + stripped);
        }
    }
}
