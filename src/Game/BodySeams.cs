using System;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Volund.Checking;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>
/// A bound field. The field's own type is checked on first use; <see cref="Get"/>/<see cref="Ref"/>
/// pass the value through an instance whose runtime type is the declared owner.
/// </summary>
internal sealed class GameField<TOwner, TValue>
{
    private readonly FieldDependency _entry;
    /// <summary>
    /// Null until first use, so a member that failed the start-up check throws only when something
    /// binds or reads it.
    /// </summary>
    private AccessTools.FieldRef<TOwner, TValue> _ref;

    internal GameField(FieldDependency entry) => _entry = entry;

    internal FieldDependency Entry => _entry;

    private AccessTools.FieldRef<TOwner, TValue> Accessor
    {
        get
        {
            if (_ref is not null)
            {
                return _ref;
            }

            // Resolve first, so a missing or wrong-kind member is reported as such before any type
            // comparison.
            FieldInfo field = Bind.Resolved<FieldInfo>(_entry);
            // Compares the formatted TValue with the declared type string: a bool binding over a
            // field declared "bool" passes, over "int" it throws.
            Bind.ExpectType(_entry, typeof(TValue), _entry.FieldType, "value");
            // The owner must be the declaring type or derive from it: Player over a Character
            // field passes, ZNet does not.
            Bind.ExpectOwner(_entry, typeof(TOwner), field);
            return _ref = AccessTools.FieldRefAccess<TOwner, TValue>(field);
        }
    }

    /// <summary>
    /// Forces the checks and binding at the caller's chosen time rather than on the first read.
    /// </summary>
    internal void Resolve() => _ = Accessor;

    internal ref TValue Ref(TOwner owner) => ref Accessor(owner);

    internal TValue Get(TOwner owner) => Accessor(owner);

    internal void Set(TOwner owner, TValue value) => Accessor(owner) = value;
}

/// <summary>
/// A bound static field. The field's own type is checked on first use.
/// </summary>
internal sealed class GameStaticField<TValue>
{
    private readonly FieldDependency _entry;
    private FieldInfo _field;
    private Func<TValue> _get;

    internal GameStaticField(FieldDependency entry) => _entry = entry;

    private FieldInfo Field
    {
        get
        {
            if (_field is not null)
            {
                return _field;
            }

            FieldInfo resolved = Bind.Resolved<FieldInfo>(_entry);
            // No owner check: a static field has no instance to validate.
            Bind.ExpectType(_entry, typeof(TValue), _entry.FieldType, "value");
            return _field = resolved;
        }
    }

    internal TValue Get()
    {
        if (_get is not null)
        {
            return _get();
        }

        FieldInfo field = Field;
        try
        {
            // A compiled expression, so a read is a field load rather than a reflection fetch
            // (the field is static, so there is no instance to capture).
            MemberExpression body = Expression.Field(null, field);
            _get = Expression.Lambda<Func<TValue>>(body).Compile();
        }
        catch (Exception)
        {
            // If compiling fails, reads fall back to reflection on every call; the fallback is
            // cached too, so compilation is tried only once.
            _get = () => (TValue)field.GetValue(null);
        }

        return _get();
    }

    /// <summary>
    /// Writes go through reflection on each call; only reads are compiled.
    /// </summary>
    internal void Set(TValue value) => Field.SetValue(null, value);
}

/// <summary>
/// A bound method.
/// </summary>
internal sealed class GameMethod<TDelegate> where TDelegate : Delegate
{
    private readonly MethodDependency _entry;
    private TDelegate _call;

    internal GameMethod(MethodDependency entry) => _entry = entry;

    internal MethodDependency Entry => _entry;
}

/// <summary>
/// A bound instance property exposed through reflection.
/// </summary>
internal sealed class GameProperty<TValue>
{
    private readonly PropertyDependency _entry;
    private PropertyInfo _property;

    internal GameProperty(PropertyDependency entry) => _entry = entry;

    private PropertyInfo Property
    {
        get
        {
            if (_property is not null)
            {
                return _property;
            }

            PropertyInfo resolved = Bind.Resolved<PropertyInfo>(_entry);
            // Type only, no owner check, because Get and Set take an untyped instance.
            Bind.ExpectType(_entry, typeof(TValue), _entry.PropertyType, "value");
            return _property = resolved;
        }
    }

    internal TValue Get(object instance) => (TValue)Property.GetValue(instance);

    internal void Set(object instance, TValue value) => Property.SetValue(instance, value);
}

/// <summary>
/// A non-public instance property, bound once to concrete delegates.
/// </summary>
internal sealed class GameAccessor<TOwner, TValue>
{
    private readonly PropertyDependency _entry;
    private Func<TOwner, TValue> _get;
    private Action<TOwner, TValue> _set;

    internal GameAccessor(PropertyDependency entry) => _entry = entry;

    /// <summary>
    /// Runs again for each accessor still unbound, so a getter and setter pair checks the member
    /// twice with the same result.
    /// </summary>
    private PropertyInfo Checked()
    {
        PropertyInfo property = Bind.Resolved<PropertyInfo>(_entry);
        Bind.ExpectType(_entry, typeof(TValue), _entry.PropertyType, "value");
        Bind.ExpectOwner(_entry, typeof(TOwner), property);
        return property;
    }

    /// <summary>
    /// ??= binds once: the first call pays for the checks and delegate creation, later calls are a
    /// plain delegate invoke.
    /// </summary>
    internal TValue Get(TOwner owner) =>
        (_get ??= Bind.Accessor<Func<TOwner, TValue>>(_entry, Checked().GetGetMethod(true), "getter"))(owner);

    internal void Set(TOwner owner, TValue value) =>
        (_set ??= Bind.Accessor<Action<TOwner, TValue>>(_entry, Checked().GetSetMethod(true), "setter"))(owner, value);

    /// <summary>
    /// Binds only the accessors the declaration needs, so a getter-only property is not rejected
    /// for lacking a setter.
    /// </summary>
    internal void Resolve()
    {
        if (_entry.NeedsGetter)
        {
            _get ??= Bind.Accessor<Func<TOwner, TValue>>(_entry, Checked().GetGetMethod(true), "getter");
        }

        if (_entry.NeedsSetter)
        {
            _set ??= Bind.Accessor<Action<TOwner, TValue>>(_entry, Checked().GetSetMethod(true), "setter");
        }
    }
}

/// <summary>
/// A bound static property getter.
/// </summary>
internal sealed class GameStaticGetter<TValue>
{
    private readonly PropertyDependency _entry;
    private Func<TValue> _get;

    internal GameStaticGetter(PropertyDependency entry) => _entry = entry;

    internal TValue Get()
    {
        if (_get is not null)
        {
            return _get();
        }

        PropertyInfo property = Bind.Resolved<PropertyInfo>(_entry);
        Bind.ExpectType(_entry, typeof(TValue), _entry.PropertyType, "value");
        // No receiver, so the delegate is Func<TValue> with no owner parameter and no owner check.
        return (_get = Bind.Accessor<Func<TValue>>(_entry, property.GetGetMethod(true), "getter"))();
    }
}

/// <summary>The shared bind-and-check operations every typed binding uses.</summary>
internal static class Bind
{
    /// <summary>A field binding over the registry's resolved member.</summary>
    internal static GameField<TOwner, TValue> Field<TOwner, TValue>(FieldDependency entry) =>
        new(entry);

    /// <summary>A static field binding over the registry's resolved member.</summary>
    internal static GameStaticField<TValue> StaticField<TValue>(FieldDependency entry) =>
        new(entry);

    /// <summary>A method binding over the registry's resolved member.</summary>
    internal static GameMethod<TDelegate> Method<TDelegate>(MethodDependency entry)
        where TDelegate : Delegate =>
        new(entry);

    /// <summary>An instance property binding, checked against the entry's declared property type on first use.</summary>
    internal static GameProperty<TValue> Property<TValue>(PropertyDependency entry) =>
        new(entry);

    /// <summary>A non-public instance property bound through cached delegates.</summary>
    internal static GameAccessor<TOwner, TValue> Accessor<TOwner, TValue>(PropertyDependency entry) =>
        new(entry);

    /// <summary>A non-public static property getter.</summary>
    internal static GameStaticGetter<TValue> StaticGetter<TValue>(PropertyDependency entry) =>
        new(entry);

    /// <summary>
    /// A null target makes an open delegate: an instance getter takes the owner as its first
    /// argument, which is why Func&lt;TOwner, TValue&gt; fits.
    /// </summary>
    internal static TDelegate Accessor<TDelegate>(PropertyDependency entry, MethodInfo accessor, string role)
        where TDelegate : Delegate
    {
        // A missing getter or setter is reported against the entry with its role rather than
        // failing inside CreateDelegate.
        if (accessor is null)
        {
            throw new DependencyUnavailableException(entry, $"the property has no {role}.");
        }

        try
        {
            return (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), null, accessor);
        }
        catch (ArgumentException exception)
        {
            // A signature mismatch surfaces from CreateDelegate as ArgumentException; rewrapped so
            // every binding failure names its entry.
            throw new DependencyUnavailableException(
                entry, $"delegate type {typeof(TDelegate).Name} does not fit the {role} ({exception.Message}).");
        }
    }

    /// <summary>
    /// Null means the member failed the self-check; any other non-T is a different member kind,
    /// such as a FieldInfo where a PropertyInfo is expected.
    /// </summary>
    internal static T Resolved<T>(Dependency entry) where T : class =>
        entry.Resolved is T value
            ? value
            : throw new DependencyUnavailableException(
                entry, entry.Resolved is null ? "it did not pass the start-up self-check." : "it resolved to an unexpected member kind.");

    internal static void ExpectType(Dependency entry, Type actual, string declared, string role)
    {
        string provided = ReflectionView.Format(actual);
        // Exact string equality: no widening or subtyping, so an int field bound as long fails.
        if (provided != declared)
        {
            throw new DependencyUnavailableException(
                entry, $"the binding's {role} type {provided} does not match the declared {declared}.");
        }
    }

    internal static void ExpectOwner(Dependency entry, Type owner, MemberInfo member)
    {
        // A member without a declaring type skips the owner test.
        if (member.DeclaringType is not null && !member.DeclaringType.IsAssignableFrom(owner))
        {
            throw new DependencyUnavailableException(
                entry, $"the binding's owner type {owner.FullName} is not a {member.DeclaringType.FullName}.");
        }
    }
}
