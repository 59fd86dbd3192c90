/*
 * Writes JSON text into a StringBuilder through chained calls. A stack holds one flag for each
 * open object or array that says whether it is still empty. Separate runs before every value, name
 * and opening bracket: it writes the comma and the newline plus indent, except directly after a
 * name. Callers must pair each Begin with its End and, inside objects, call Name before each
 * value, because the writer does not check the structure. For example, BeginObject, Prop("a", 1),
 * EndObject gives "{", a newline, two spaces and "a": 1, a newline, then "}".
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Volund.Checking;

/// <summary>
/// A small JSON emitter: fields come out exactly in the order written, indented two spaces per level.
/// </summary>
internal sealed class JsonWriter
{
    private readonly StringBuilder _sb = new();
    private readonly Stack<bool> _first = new();      // per open container: nothing written yet?
    /// <summary>
    /// Set by Name and cleared by the next Separate, so the value stays on the same line as its
    /// name.
    /// </summary>
    private bool _afterName;

    internal JsonWriter BeginObject() => Open('{');
    internal JsonWriter EndObject()  => Close('}');
    internal JsonWriter BeginArray() => Open('[');
    internal JsonWriter EndArray()   => Close(']');

    internal JsonWriter Name(string name)
    {
        Separate();
        WriteString(name);
        _sb.Append(": ");
        _afterName = true;
        return this;
    }

    internal JsonWriter Value(string? s)
    {
        Separate();
        if (s is null) _sb.Append("null"); else WriteString(s);
        return this;
    }

    internal JsonWriter Value(bool b) { Separate(); _sb.Append(b ? "true" : "false"); return this; }
    internal JsonWriter Value(long n) { Separate(); _sb.Append(n.ToString(CultureInfo.InvariantCulture)); return this; }

    internal JsonWriter Prop(string name, string? value) => Name(name).Value(value);
    internal JsonWriter Prop(string name, bool value) => Name(name).Value(value);
    internal JsonWriter Prop(string name, long value) => Name(name).Value(value);
    internal JsonWriter Prop(string name, IEnumerable<string>? values)
    {
        Name(name).BeginArray();
        // A null sequence is written as an empty array rather than as null.
        if (values is not null) foreach (var v in values) Value(v);
        return EndArray();
    }

    public override string ToString() => _sb.ToString();

    // ------------------------------------------------------------ internals

    private JsonWriter Open(char c) { Separate(); _sb.Append(c); _first.Push(true); return this; }

    private JsonWriter Close(char c)
    {
        // The flag is popped before Newline, so the closing bracket is indented at the parent's
        // level; an empty container stays "{}" or "[]" on one line.
        bool empty = _first.Pop();
        if (!empty) Newline();
        _sb.Append(c);
        return this;
    }

    private void Separate()
    {
        if (_afterName) { _afterName = false; return; }   // a value follows its name directly
        // With no open container there is nothing to separate from, so a top-level value gets no
        // leading newline.
        if (_first.Count == 0) return;                    // top-level value
        // The first item in a container gets no comma, and the flag is then set so that each later
        // item gets one.
        if (!_first.Pop()) _sb.Append(',');
        _first.Push(false);
        Newline();
    }

    private void Newline()
    {
        _sb.Append('\n');
        // Indentation is two spaces for each container that is still open.
        _sb.Append(' ', _first.Count * 2);
    }

    private void WriteString(string s)
    {
        _sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':  _sb.Append("\\\""); break;
                case '\\': _sb.Append("\\\\"); break;
                case '\n': _sb.Append("\\n");  break;
                case '\r': _sb.Append("\\r");  break;
                case '\t': _sb.Append("\\t");  break;
                default:
                    if (c < 0x20) _sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else _sb.Append(c);
                    break;
            }
        }
        _sb.Append('"');
    }
}
