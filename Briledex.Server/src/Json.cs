/*
 * A small JSON writer and reader over plain strings. Writer appends to one StringBuilder and keeps
 * a stack of closing brackets plus a flag saying whether the next item is the first in its
 * container, which is how commas get placed. Every Object or Array call must be matched by End
 * before ToString gives complete text. Read parses a whole string into nested Dictionary<string,
 * object>, List<object>, string, long, double, bool and null. It throws FormatException on any
 * error, including text left after the value, and limits nesting to Deepest levels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Briledex.Server;

/// <summary>
///     Свой маленький JSON: запись через <see cref="Writer"/> и разбор
///     через <see cref="Read"/>, без UnityEngine.JsonUtility.
/// </summary>
internal static class Json
{
    /// <summary>
    /// Every method returns the same Writer, so calls chain. Inside an object pass a name. Inside
    /// an array pass null, or use Element, so only the value is written. For example,
    /// Object().Field("a", 1).Array("b").Element("x").End().End() gives {"a":1,"b":["x"]}.
    /// </summary>
    internal sealed class Writer
    {
        /// <summary>
        ///     Объект. Без имени — элемент массива.
        /// </summary>
        internal Writer Object(string name = null) { return Open(name, '{', '}'); }

        /// <summary>
        ///     Массив.
        /// </summary>
        internal Writer Array(string name) { return Open(name, '[', ']'); }

        /// <summary>
        ///     Закрыть то, что последним открывали.
        /// </summary>
        internal Writer End()
        {
            // Stack.Pop throws InvalidOperationException when nothing is open, so an End without a
            // matching Object or Array fails here.
            _json.Append(_open.Pop());
            // The closed container now counts as one item of its parent, so a following sibling
            // gets a comma in front of it.
            _first = false;
            return this;
        }

        internal Writer Field(string name, string value)
        {
            Item(name);
            Quote(_json, value);
            return this;
        }

        // Числа — всегда в InvariantCulture: запятая вместо точки сломала бы JSON.
        internal Writer Field(string name, int value)
        {
            Item(name);
            _json.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        internal Writer Field(string name, long value)
        {
            Item(name);
            _json.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        internal Writer Field(string name, bool value)
        {
            Item(name);
            _json.Append(value ? "true" : "false");
            return this;
        }

        internal Writer Field(string name, double value)
        {
            Item(name);
            bool finite = !double.IsNaN(value) && !double.IsInfinity(value);
            // "0.###" keeps at most three decimals, so 2.71828 becomes "2.718" and 0.00001 becomes
            // "0". NaN and infinities have no JSON form and are written as 0.
            _json.Append(finite ? value.ToString("0.###", CultureInfo.InvariantCulture) : "0");
            return this;
        }

        internal Writer Element(string value) { return Field(null, value); }

        // Сколько символов уже написано.
        internal int Length { get { return _json.Length; } }

        public override string ToString()
        {
            return _json.ToString();
        }

        private Writer Open(string name, char opens, char closes)
        {
            Item(name);
            _json.Append(opens);
            _open.Push(closes);
            // A fresh container has no items yet, so its first Item must not write a leading
            // comma.
            _first = true;
            return this;
        }

        private void Item(string name)
        {
            // Writes a comma before every item except the first in its container, then clears the
            // flag for the ones after.
            if (!_first)
                _json.Append(',');

            _first = false;
            if (name == null)
                return;

            Quote(_json, name);
            _json.Append(':');
        }

        private readonly StringBuilder _json = new StringBuilder();
        private readonly Stack<char> _open = new Stack<char>();
        private bool _first = true;
    }

    /// <summary>
    ///     Строка в кавычках по правилам JSON: кавычка, обратная косая черта
    ///     и управляющие символы экранируются.
    /// </summary>
    internal static void Quote(StringBuilder json, string text)
    {
        json.Append('"');
        // A null string is written as "", never as JSON null.
        string value = text ?? "";
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            switch (c)
            {
                case '"': json.Append("\\\""); break;
                case '\\': json.Append("\\\\"); break;
                case '\n': json.Append("\\n"); break;
                case '\r': json.Append("\\r"); break;
                case '\t': json.Append("\\t"); break;

                default:
                    if (c < ' ')
                        json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        json.Append(c);
                    break;
            }
        }

        json.Append('"');
    }

    internal static object Read(string text)
    {
        return new Reader(text ?? "").Whole();
    }

    /// <summary>
    ///     Разбор нарочно мелкий: объекты, массивы, строки с экранированием,
    ///     числа (long, а не влезло — double), true/false/null. Ошибка —
    ///     FormatException с местом, где разбор споткнулся.
    /// </summary>
    private sealed class Reader
    {
        internal Reader(string text)
        {
            _text = text;
        }

        internal object Whole()
        {
            object value = Value(0);
            Space();
            // Trailing whitespace is allowed, but any other character after the top-level value
            // makes the whole text invalid.
            if (_at < _text.Length)
                throw Wrong("nothing after the value");
            return value;
        }

        private object Value(int depth)
        {
            Space();
            if (_at >= _text.Length)
                throw Wrong("a value");

            // The first character picks the kind of value. Anything not listed falls to
            // ReadNumber, which throws if no number characters are found there.
            switch (_text[_at])
            {
                case '{':
                    return ReadObject(depth + 1);

                case '[':
                    return ReadArray(depth + 1);

                case '"':
                    return ReadString();

                case 't':
                    return Word("true", true);

                case 'f':
                    return Word("false", false);

                case 'n':
                    return Word("null", null);

                default:
                    return ReadNumber();
            }
        }

        private Dictionary<string, object> ReadObject(int depth)
        {
            // Depth grows by one for each nested object or array, with the top-level container at
            // 1. A 33rd level throws before any recursion into it.
            if (depth > Deepest)
                throw Wrong("no more than " + Deepest + " levels");

            Dictionary<string, object> object_ = new Dictionary<string, object>();
            _at++;
            Space();
            if (Take('}'))
                return object_;

            do
            {
                Space();
                if (_at >= _text.Length || _text[_at] != '"')
                    throw Wrong("a name in quotes");

                string name = ReadString();
                Space();
                if (!Take(':'))
                    throw Wrong("':'");
                // If a name appears twice, the later value replaces the earlier one.
                object_[name] = Value(depth);
                Space();
            } while (Take(','));

            if (!Take('}'))
                throw Wrong("',' or '}'");

            return object_;
        }

        private List<object> ReadArray(int depth)
        {
            if (depth > Deepest)
                throw Wrong("no more than " + Deepest + " levels");

            List<object> list = new List<object>();
            _at++;
            Space();
            if (Take(']'))
                return list;

            do
            {
                list.Add(Value(depth));
                Space();
            } while (Take(','));

            if (!Take(']'))
                throw Wrong("',' or ']'");

            return list;
        }

        private string ReadString()
        {
            _at++;
            StringBuilder text = new StringBuilder();
            while (true)
            {
                if (_at >= _text.Length)
                    throw Wrong("the end of the string");

                char c = _text[_at++];
                if (c == '"')
                    return text.ToString();

                // Raw characters below space must be escaped inside a string and are rejected
                // here.
                if (c < ' ')
                    throw Wrong("no control characters in a string");

                if (c != '\\')
                {
                    text.Append(c);
                    continue;
                }

                if (_at >= _text.Length)
                    throw Wrong("an escape");

                switch (_text[_at++])
                {
                    case '"': text.Append('"'); continue;
                    case '\\': text.Append('\\'); continue;
                    case '/': text.Append('/'); continue;
                    case 'b': text.Append('\b'); continue;
                    case 'f': text.Append('\f'); continue;
                    case 'n': text.Append('\n'); continue;
                    case 'r': text.Append('\r'); continue;
                    case 't': text.Append('\t'); continue;

                    case 'u':
                        int code;
                        if (_at + 4 > _text.Length
                            || !int.TryParse(
                                _text.Substring(_at, 4),
                                NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture,
                                out code))
                        {
                            throw Wrong("four hex digits after \\u");
                        }

                        text.Append((char)code);
                        _at += 4;
                        continue;

                    default:
                        // Steps back so the error position points at the unknown escape letter,
                        // not the character after it.
                        _at--;
                        throw Wrong("an escape JSON has");
                }
            }
        }

        private object ReadNumber()
        {
            int start = _at;
            // Collects any run of these characters without checking their order. The parses below
            // decide whether the run is a number: "1-2" fails both and throws.
            while (_at < _text.Length && "-+.0123456789eE"
                       .IndexOf(_text[_at]) >= 0)
            {
                _at++;
            }

            string token = _text.Substring(start, _at - start);
            if (token.Length == 0)
                throw Wrong("a value");

            // Integers are tried first. "42" gives long 42, while "1.5", "1e3" and
            // "99999999999999999999" (too big for long) come back as double.
            if (long.TryParse(
                    token,
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out long integer))
            {
                return integer;
            }

            if (double.TryParse(
                    token,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double fraction))
            {
                return fraction;
            }

            // Resets the position so the message points at the start of the bad token.
            _at = start;
            throw Wrong("a number");
        }

        private object Word(string word, object value)
        {
            // Only the word itself is matched. In "truex" the word is accepted and the x is caught
            // later, by the trailing check or the next Take.
            if (_at + word.Length > _text.Length
                || string.CompareOrdinal(_text, _at, word, 0, word.Length) != 0)
            {
                throw Wrong("a value");
            }

            _at += word.Length;
            return value;
        }

        private bool Take(char c)
        {
            if (_at >= _text.Length || _text[_at] != c)
                return false;

            _at++;
            return true;
        }

        private void Space()
        {
            // Only the four JSON whitespace characters are skipped. Other Unicode spaces reach
            // Value and are read as a failed number.
            while (_at < _text.Length && (_text[_at] == ' ' || _text[_at] == '\t'
                                          || _text[_at] == '\n'
                                          || _text[_at] == '\r'))
            {
                _at++;
            }
        }

        private FormatException Wrong(string wanted)
        {
            // The position in the message is a zero-based index into the text.
            return new FormatException("expected " + wanted + " at character " + _at);
        }

        // Глубже не пускаем: слишком глубокая вложенность сорвала бы стек.
        private const int Deepest = 32;

        private readonly string _text;

        // Где сейчас разбор.
        private int _at;
    }
}
