/*
 * The one spelling of type names that declarations and the reflection check share: namespace-full
 * names, '+' between nested types, C# keywords for the built-in types, generic arguments in angle
 * brackets with no spaces ("System.Collections.Generic.List<ItemDrop+ItemData>"), and array
 * suffixes ("T[]", "T[,]"). Canonicalize brings a declared name into that form; ReflectionView
 * builds the same form from a System.Type with StripArity, Alias and Generic.
 */
namespace Volund.Registry;

using System;
using System.Collections.Generic;
using System.Text;

internal static class TypeNames
{
    private static readonly Dictionary<string, string> Keywords = new(StringComparer.Ordinal)
    {
        ["System.Boolean"] = "bool",
        ["System.Byte"] = "byte",
        ["System.SByte"] = "sbyte",
        ["System.Char"] = "char",
        ["System.Decimal"] = "decimal",
        ["System.Double"] = "double",
        ["System.Single"] = "float",
        ["System.Int16"] = "short",
        ["System.UInt16"] = "ushort",
        ["System.Int32"] = "int",
        ["System.UInt32"] = "uint",
        ["System.Int64"] = "long",
        ["System.UInt64"] = "ulong",
        ["System.Object"] = "object",
        ["System.String"] = "string",
        ["System.Void"] = "void",
    };

    /// <summary>
    /// The C# keyword for a built-in type's full name ("System.Single" gives "float"); any other
    /// name is returned as it is.
    /// </summary>
    internal static string Alias(string fullName) =>
        fullName != null && Keywords.TryGetValue(fullName, out var keyword) ? keyword : fullName;

    /// <summary>
    /// Drops the CLR arity marks: "List`1" gives "List", "Outer`1+Inner`2" gives "Outer+Inner".
    /// </summary>
    internal static string StripArity(string name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOf('`') < 0) return name;
        var sb = new StringBuilder(name.Length);
        for (var i = 0; i < name.Length; i++)
        {
            if (name[i] == '`')
            {
                while (i + 1 < name.Length && char.IsDigit(name[i + 1])) i++;
                continue;
            }

            sb.Append(name[i]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A constructed generic: "System.Collections.Generic.Dictionary" with "int" and "string"
    /// gives "System.Collections.Generic.Dictionary&lt;int,string&gt;".
    /// </summary>
    internal static string Generic(string definition, IEnumerable<string> arguments) =>
        definition + "<" + string.Join(",", arguments) + ">";

    /// <summary>
    /// Rewrites a declared type name into the shared spelling: whitespace removed, '/' nesting
    /// turned into '+', arity marks dropped, built-in full names turned into keywords, and the
    /// same applied to every generic argument and array element. A name that does not parse is
    /// returned trimmed but otherwise untouched, so the check reports it as a mismatch.
    /// </summary>
    internal static string Canonicalize(string type)
    {
        if (type == null) return null;
        var text = new StringBuilder(type.Length);
        foreach (var c in type)
        {
            if (!char.IsWhiteSpace(c)) text.Append(c == '/' ? '+' : c);
        }

        var compact = text.ToString();
        var pos = 0;
        var result = ParseType(compact, ref pos);
        return result != null && pos == compact.Length ? result : type.Trim();
    }

    // Grammar: name [ '<' type {',' type} '>' ] { '[' ','* ']' | '*' | '&' }
    private static string ParseType(string s, ref int pos)
    {
        var start = pos;
        while (pos < s.Length && s[pos] != '<' && s[pos] != '>' && s[pos] != ',' && s[pos] != '['
               && s[pos] != ']' && s[pos] != '*' && s[pos] != '&')
        {
            pos++;
        }

        if (pos == start) return null;
        var name = Alias(StripArity(s.Substring(start, pos - start)));

        if (pos < s.Length && s[pos] == '<')
        {
            pos++;
            var args = new List<string>();
            while (true)
            {
                var arg = ParseType(s, ref pos);
                if (arg == null || pos >= s.Length) return null;
                args.Add(arg);
                if (s[pos] == ',')
                {
                    pos++;
                    continue;
                }

                if (s[pos] != '>') return null;
                pos++;
                break;
            }

            name = Generic(name, args);
        }

        while (pos < s.Length)
        {
            if (s[pos] == '*' || s[pos] == '&')
            {
                name += s[pos++];
            }
            else if (s[pos] == '[')
            {
                var close = s.IndexOf(']', pos);
                if (close < 0) return null;
                var inner = s.Substring(pos + 1, close - pos - 1);
                if (inner.Trim(',').Length != 0) return null;
                name += "[" + inner + "]";
                pos = close + 1;
            }
            else
            {
                break;
            }
        }

        return name;
    }
}
