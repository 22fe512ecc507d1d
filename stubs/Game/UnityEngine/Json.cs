// Stand-in for UnityEngine.JsonUtility (Unity's JSON for plain serializable classes).
// Only FromJson<T> is called: it fills an object's public fields by name from a JSON object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>Makes a T and fills its public fields from the keys of the JSON object;
        /// keys without a field are skipped, fields without a key keep their defaults.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }
            var reader = new Reader(json);
            object value = reader.Value();
            reader.End();
            return (T)Fill(typeof(T), value);
        }

        private static object Fill(Type type, object value)
        {
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type == typeof(string))
            {
                return value as string ?? throw new ArgumentException("JSON value is not a string");
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type item = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
                foreach (object each in value as List<object> ?? throw new ArgumentException("JSON value is not an array"))
                {
                    list.Add(Fill(item, each));
                }
                if (!type.IsArray)
                {
                    return list;
                }
                Array array = Array.CreateInstance(item, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            if (type == typeof(bool))
            {
                return value is bool b ? b : throw new ArgumentException("JSON value is not a bool");
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            // Any class that has public fields is filled here, whether or not it carries
            // [Serializable]. Unity fills a nested custom class only when it is marked
            // [Serializable].
            var fields = value as Dictionary<string, object> ?? throw new ArgumentException("JSON value is not an object");
            object made = Activator.CreateInstance(type, true);
            // Only public instance fields are filled here, so in this stub a private field marked
            // [SerializeField] keeps its default and a public field marked [NonSerialized] is
            // still filled, whereas Unity does the opposite in both cases.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (fields.TryGetValue(field.Name, out object given))
                {
                    field.SetValue(made, Fill(field.FieldType, given));
                }
            }
            return made;
        }

        /// <summary>Reads JSON text into Dictionary, List, string, decimal or double, bool or null.</summary>
        private sealed class Reader
        {
            private readonly string _text;
            private int _at;

            public Reader(string text)
            {
                _text = text;
            }

            public void End()
            {
                Skip();
                if (_at < _text.Length)
                {
                    throw Bad();
                }
            }

            public object Value()
            {
                Skip();
                if (_at >= _text.Length)
                {
                    throw Bad();
                }
                char c = _text[_at];
                if (c == '{')
                {
                    var map = new Dictionary<string, object>();
                    _at++;
                    if (!Take('}'))
                    {
                        do
                        {
                            Skip();
                            string key = Text();
                            if (!Take(':'))
                            {
                                throw Bad();
                            }
                            map[key] = Value();
                        }
                        while (Take(','));
                        if (!Take('}'))
                        {
                            throw Bad();
                        }
                    }
                    return map;
                }
                if (c == '[')
                {
                    var list = new List<object>();
                    _at++;
                    if (!Take(']'))
                    {
                        do
                        {
                            list.Add(Value());
                        }
                        while (Take(','));
                        if (!Take(']'))
                        {
                            throw Bad();
                        }
                    }
                    return list;
                }
                if (c == '"')
                {
                    return Text();
                }
                if (Word("true"))
                {
                    return true;
                }
                if (Word("false"))
                {
                    return false;
                }
                if (Word("null"))
                {
                    return null;
                }
                int start = _at;
                while (_at < _text.Length && "+-.eE0123456789".IndexOf(_text[_at]) >= 0)
                {
                    _at++;
                }
                // Decimal keeps a long id exact; double takes what decimal cannot hold.
                string token = _text.Substring(start, _at - start);
                if (decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal exact))
                {
                    return exact;
                }
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                {
                    throw Bad();
                }
                return number;
            }

            private string Text()
            {
                if (_at >= _text.Length || _text[_at] != '"')
                {
                    throw Bad();
                }
                var said = new StringBuilder();
                for (_at++; _at < _text.Length; _at++)
                {
                    char c = _text[_at];
                    if (c == '"')
                    {
                        _at++;
                        return said.ToString();
                    }
                    if (c != '\\')
                    {
                        said.Append(c);
                        continue;
                    }
                    if (++_at >= _text.Length)
                    {
                        break;
                    }
                    char e = _text[_at];
                    if (e == 'u' && _at + 4 < _text.Length)
                    {
                        said.Append((char)int.Parse(_text.Substring(_at + 1, 4), NumberStyles.HexNumber));
                        _at += 4;
                    }
                    else
                    {
                        int i = "bfnrt".IndexOf(e);
                        said.Append(i >= 0 ? "\b\f\n\r\t"[i] : e);
                    }
                }
                throw Bad();
            }

            private bool Take(char c)
            {
                Skip();
                if (_at < _text.Length && _text[_at] == c)
                {
                    _at++;
                    return true;
                }
                return false;
            }

            private bool Word(string word)
            {
                if (string.CompareOrdinal(_text, _at, word, 0, word.Length) != 0)
                {
                    return false;
                }
                _at += word.Length;
                return true;
            }

            private void Skip()
            {
                while (_at < _text.Length && char.IsWhiteSpace(_text[_at]))
                {
                    _at++;
                }
            }

            private Exception Bad()
            {
                return new ArgumentException("JSON parse error at " + _at);
            }
        }
    }
}
