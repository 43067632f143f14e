/*
 * Turns JSON text into JsonObject, List<object>, string, bool, long, double or null values, and
 * writes such values back either indented or compact. Parse drives a private Reader that walks the
 * text with a single cursor, Pos. Every reading method advances Pos, and error messages report it.
 * Both writers share one recursive Write whose newline argument picks the form: null gives no
 * whitespace at all, and otherwise each nesting level adds two spaces to the newline string passed
 * down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitTools.Core.Json
{
    /// <summary>
    /// The small JSON reader and writer of the settings, per-model and licence files.
    /// Objects read as JsonObject, arrays as List&lt;object&gt;, integers as long, other
    /// numbers as double. Decimals are written by the callers as strings.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>Reads one JSON value. Broken or empty text throws FormatException.</summary>
        public static object Parse(string text)
        {
            // A null text throws here, before the reader is built; an empty text reaches Value and
            // throws there.
            var reader = new Reader(text ?? throw new FormatException("No JSON text."));
            object value = reader.Value();
            // Trailing whitespace is allowed, but anything else after the value throws, such as a
            // second value in "1 2".
            reader.Space();
            if (reader.Pos < text.Length) throw reader.Error("text after the JSON value");
            return value;
        }

        /// <summary>The file form: two-space indentation, one member per line.</summary>
        public static string Indented(JsonObject o)
        {
            var sb = new StringBuilder();
            // Starting with a bare "\n" puts top-level members two spaces in and the closing brace
            // at column zero.
            Write(sb, o, "\n");
            return sb.ToString();
        }

        /// <summary>
        /// The compact form signed in licence files and sent as request bodies: no spaces,
        /// members in their original order, the same bytes for the same object every time.
        /// </summary>
        public static string Canonical(JsonObject o)
        {
            var sb = new StringBuilder();
            // Passing null selects the compact form, so the output depends only on the values and
            // on member order, which JsonObject keeps as added.
            Write(sb, o, null);
            return sb.ToString();
        }

        // newline == null writes the compact form.
        private static void Write(StringBuilder sb, object value, string newline)
        {
            // inner is the line break plus indentation for this value's members or items; in the
            // compact form it stays null, and appending a null string adds nothing.
            string inner = newline == null ? null : newline + "  ";
            switch (value)
            {
                case null: sb.Append("null"); break;
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                // "R" keeps enough digits for the text to read back as the same double.
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case JsonObject o:
                    sb.Append('{');
                    bool firstMember = true;
                    foreach (var pair in o.Pairs)
                    {
                        // A comma goes before every member but the first, then the indentation; at
                        // top level {"a":1,"b":2} is written as {\n  "a": 1,\n  "b": 2\n}.
                        sb.Append(firstMember ? "" : ",").Append(inner);
                        Quote(sb, pair.Key);
                        sb.Append(newline == null ? ":" : ": ");
                        Write(sb, pair.Value, inner);
                        firstMember = false;
                    }
                    // The closing brace goes on its own line only when there was a member, so an
                    // empty object stays {} in both forms.
                    sb.Append(firstMember ? "" : newline).Append('}');
                    break;
                // Strings and JsonObject are enumerable too, but their cases come first; any other
                // enumerable, such as List<object>, is written as an array.
                case IEnumerable list:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (object item in list)
                    {
                        sb.Append(firstItem ? "" : ",").Append(inner);
                        Write(sb, item, inner);
                        firstItem = false;
                    }
                    sb.Append(firstItem ? "" : newline).Append(']');
                    break;
                // A decimal, a float or any other type without a case throws, which is why callers
                // write decimals as strings.
                default: throw new ArgumentException("No JSON form for " + value.GetType().Name + ".");
            }
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private sealed class Reader
        {
            private readonly string _text;
            /// <summary>
            /// Pos is the index of the next unread character; Parse reads it after the value to
            /// reject trailing text.
            /// </summary>
            public int Pos;

            public Reader(string text) { _text = text; }

            public FormatException Error(string what) => new FormatException("Bad JSON at " + Pos + ": " + what + ".");

            public void Space()
            {
                while (Pos < _text.Length && (_text[Pos] == ' ' || _text[Pos] == '\t' || _text[Pos] == '\n' || _text[Pos] == '\r')) Pos++;
            }

            private char Next()
            {
                if (Pos >= _text.Length) throw Error("the text ends early");
                return _text[Pos++];
            }

            private void Expect(char c)
            {
                Space();
                // Pos is stepped back so the error reports the wrong character instead of the one
                // after it.
                if (Next() != c) { Pos--; throw Error("'" + c + "' expected"); }
            }

            private bool Word(string word)
            {
                // Consumes the literal only when it matches at Pos; when it does not match, Pos is
                // left unchanged.
                if (string.CompareOrdinal(_text, Pos, word, 0, word.Length) != 0) return false;
                Pos += word.Length;
                return true;
            }

            public object Value()
            {
                Space();
                if (Pos >= _text.Length) throw Error("a value expected");
                char c = _text[Pos];
                // The first non-space character picks the kind of value; a literal that matches
                // none of them, such as True, throws.
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                throw Error("a value expected");
            }

            private JsonObject Object()
            {
                var o = new JsonObject();
                Pos++;
                Space();
                // An empty object closes at once. Otherwise each pass reads one member and then
                // requires ',' or '}', so a trailing comma as in {"a":1,} fails on the missing
                // member name.
                if (Pos < _text.Length && _text[Pos] == '}') { Pos++; return o; }
                while (true)
                {
                    Space();
                    if (Pos >= _text.Length || _text[Pos] != '"') throw Error("a member name expected");
                    string key = String();
                    Expect(':');
                    // A repeated name keeps its first place but takes the last value, as
                    // JsonObject.Add does.
                    o.Add(key, Value());
                    Space();
                    char c = Next();
                    if (c == '}') return o;
                    if (c != ',') { Pos--; throw Error("',' or '}' expected"); }
                }
            }

            private List<object> Array()
            {
                var list = new List<object>();
                Pos++;
                Space();
                // As with objects, "[]" returns at once, while "[1,]" fails because Value finds no
                // value after the comma.
                if (Pos < _text.Length && _text[Pos] == ']') { Pos++; return list; }
                while (true)
                {
                    list.Add(Value());
                    Space();
                    char c = Next();
                    if (c == ']') return list;
                    if (c != ',') { Pos--; throw Error("',' or ']' expected"); }
                }
            }

            private string String()
            {
                var sb = new StringBuilder();
                // Skips the opening quote, which the caller has already checked.
                Pos++;
                while (true)
                {
                    char c = Next();
                    if (c == '"') return sb.ToString();
                    // Raw characters below space must be escaped inside JSON strings, so a literal
                    // line break throws.
                    if (c < ' ') throw Error("a control character in a string");
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = Next();
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (Pos + 4 > _text.Length
                                || !int.TryParse(_text.Substring(Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                                throw Error("a bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Error("a bad escape");
                    }
                }
            }

            private object Number()
            {
                int start = Pos;
                if (_text[Pos] == '-') Pos++;
                bool whole = true;
                // Takes the longest run of number characters without checking their order; the
                // parsers below decide whether the run is valid.
                while (Pos < _text.Length && "0123456789.eE+-".IndexOf(_text[Pos]) >= 0)
                {
                    if (_text[Pos] == '.' || _text[Pos] == 'e' || _text[Pos] == 'E') whole = false;
                    Pos++;
                }
                string s = _text.Substring(start, Pos - start);
                // A run with no '.', 'e' or 'E' becomes a long when it fits; one too big for long,
                // such as twenty nines, falls through and is read as a double.
                if (whole && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                // Pos goes back to the start so the error reports where the number began.
                Pos = start;
                throw Error("a bad number");
            }
        }
    }
}
