/*
 * Builds indented JSON text in a StringBuilder through chained calls, and ToString gives the
 * result. Every token goes through Separate, which writes the comma and the newline-plus-indent
 * before a container's items. _first tracks, for each open container, whether it has had an item
 * yet, and _afterName keeps a value on the same line as its name. Calls must be balanced and in
 * JSON order, because the writer relies on the caller for that.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Volund.Checking
{
    /// <summary>
    /// Minimal JSON written by hand.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// Holds one entry per open container, true until its first item is written. Its depth also
        /// sets the indentation, at two spaces per level.
        /// </summary>
        private readonly Stack<bool> _first = new Stack<bool>();
        /// <summary>
        /// Set by Name so that the following value skips the separator and comes directly after ':
        /// '.
        /// </summary>
        private bool _afterName;

        public override string ToString() => _sb.ToString();

        internal JsonWriter BeginObject()
        {
            Open('{');
            return this;
        }

        internal JsonWriter EndObject()
        {
            Close('}');
            return this;
        }

        internal JsonWriter BeginArray()
        {
            Open('[');
            return this;
        }

        internal JsonWriter EndArray()
        {
            Close(']');
            return this;
        }

        internal JsonWriter Name(string name)
        {
            Separate();
            WriteString(name);
            _sb.Append(": ");
            _afterName = true;
            return this;
        }

        internal JsonWriter Value(string s)
        {
            Separate();
            if (s is null) _sb.Append("null");
            else WriteString(s);
            return this;
        }

        internal JsonWriter Value(bool b)
        {
            Separate();
            _sb.Append(b ? "true" : "false");
            return this;
        }

        internal JsonWriter Value(long n)
        {
            Separate();
            // Invariant culture keeps the digits and the minus sign independent of the machine's
            // locale.
            _sb.Append(n.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        internal JsonWriter Prop(string name, string value) => Name(name).Value(value);
        internal JsonWriter Prop(string name, bool value) => Name(name).Value(value);
        internal JsonWriter Prop(string name, long value) => Name(name).Value(value);
        /// <summary>
        /// A null sequence still writes an empty array, '[]'.
        /// </summary>
        internal JsonWriter Prop(string name, IEnumerable<string> values)
        {
            Name(name).BeginArray();
            if (values != null)
                foreach (var v in values) Value(v);
            return EndArray();
        }

        private void Open(char c)
        {
            Separate();
            _sb.Append(c);
            _first.Push(true);
        }

        private void Close(char c)
        {
            // Popping first means a non-empty container's closing bracket goes on a new line at
            // the parent's indentation, while an empty one closes right after its opening bracket,
            // as in '{}'. Tracing BeginObject, Prop("a", 1), EndObject gives '{', a newline, two
            // spaces, "a": 1, a newline, then '}'.
            if (!_first.Pop()) Newline();
            _sb.Append(c);
        }

        private void Separate()
        {
            // A value right after its name needs no comma or newline.
            if (_afterName) { _afterName = false; return; }
            // At top level there is no container whose items need separating.
            if (_first.Count == 0) return;
            if (!_first.Pop()) _sb.Append(',');
            _first.Push(false);
            Newline();
        }

        private void Newline()
        {
            _sb.Append('\n');
            _sb.Append(' ', _first.Count * 2);
        }

        private void WriteString(string s)
        {
            _sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) _sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}
