/*
 * ObjectKey: a networked world object's identity in portable form (the creating user and that
 * user's object number), so contracts and wire formats need no host id type. The default key is
 * None and is not valid.
 */
using System;

namespace Volund.Contracts;

/// <summary>Portable identity of one networked world object.</summary>
public readonly struct ObjectKey : IEquatable<ObjectKey>
{
    /// <summary>The empty key: user 0, id 0.</summary>
    public static readonly ObjectKey None = default;

    public ObjectKey(long user, uint id)
    {
        User = user;
        Id = id;
    }

    /// <summary>The user that created the object.</summary>
    public long User { get; }

    /// <summary>The object's number among that user's objects.</summary>
    public uint Id { get; }

    /// <summary>False only for <see cref="None"/>.</summary>
    public bool IsValid => User != 0 || Id != 0;

    public bool Equals(ObjectKey other) => User == other.User && Id == other.Id;

    public override bool Equals(object? obj) => obj is ObjectKey other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(User, Id);

    public static bool operator ==(ObjectKey a, ObjectKey b) => a.Equals(b);

    public static bool operator !=(ObjectKey a, ObjectKey b) => !a.Equals(b);

    public override string ToString() => $"{User}:{Id}";
}
