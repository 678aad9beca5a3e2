/*
 * Holds a flat map of string keys to string values, writes it out as compact JSON text and parses
 * such text back, with an optional MD5-based check value stored under a reserved key. Output goes
 * through Writer, which remembers the previous token so it knows where to place commas. Input goes
 * through Parser, a hand-written character reader that also collects nested objects and arrays
 * into NestedObjects. The check value is computed from the items in key order, so text made by
 * ToJsonString(true) is meant to be read back with CreateFromJsonString(..., true). Parse failures
 * come back as error objects carrying the reserved error keys instead of as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace lorriRo.Data
{
    public class JsonObject
    {
        /// <summary>
        /// Reserved key that CreateErrorObject fills with the human-readable error text; callers
        /// can test for it to spot a failed parse or a bad check value.
        /// </summary>
        public readonly static string ErrorKey = "_Error";
        /// <summary>
        /// Reserved key holding the short error code, such as "BadCRC" or "CorruptJsonString" as
        /// set in this class.
        /// </summary>
        public readonly static string ErrorCodeKey = "_ErrorCode";
        /// <summary>
        /// Uses ordinal ordering, so both the written output and the text hashed by GetCRC list
        /// keys in the same fixed order whatever order they were added in; for example, "B" sorts
        /// before "a".
        /// </summary>
        public SortedDictionary<string, string> Items;
        /// <summary>
        /// Filled only by Parser for values that are objects or arrays of objects, and stays null
        /// when there are none; _Write never emits it, so nested data does not survive
        /// ToJsonString.
        /// </summary>
        public SortedList<string, List<JsonObject>> NestedObjects;
        /// <summary>
        /// The key is skipped when the hash input is built, so storing the check value never
        /// changes the value itself.
        /// </summary>
        const string CRCKey = "_CRC";

        public JsonObject()
        {
            this.Items = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }
        /// <summary>
        /// Writes only the flat Items, in sorted key order; Writer inserts the commas, giving
        /// output like {"a":"1","b":"2"}.
        /// </summary>
        void _Write(Writer writer)
        {
            writer.WriteBeginObject();

            foreach (var kv in this.Items)
            {
                writer.WriteName(kv.Key);
                writer.WriteValue(kv.Value);
            }

            writer.WriteEndObject();
        }
        public int Count
        {
            get
            {
                return this.Items.Count;
            }
        }
        /// <summary>
        /// Reports only flat items; entries parsed into NestedObjects are not found here.
        /// </summary>
        public bool TryGetValue(string key, out string val)
        {
            return this.Items.TryGetValue(key, out val);
        }
        /// <summary>
        /// Overwrites any existing value for the key, so duplicate keys in parsed input keep the
        /// last one. A null item is stored as an empty string, which means Items never holds null.
        /// </summary>
        public void Add(string key, string item)
        {
            if (this.Items.ContainsKey(key))
                this.Items.Remove(key);

            if (item == null)
                this.Items.Add(key, string.Empty);
            else
                this.Items.Add(key, item);
        }
        /// <summary>
        /// Builds a one-entry object under whatever key is given, unlike CreateErrorObject, which
        /// always uses the two reserved error keys.
        /// </summary>
        public static JsonObject CreateDefinedObject(string errorKey,
            string errorMessage)
        {
            var errorObject = new JsonObject();
            errorObject.Add(errorKey, errorMessage);
            return errorObject;
        }
        /// <summary>
        /// With validateCRC set, text that has no _CRC entry fails as well, because CheckCRC
        /// returns false when the key is absent. A parse failure already yields a CorruptJsonString
        /// error object, which has no CRC either, so it is replaced by a BadCRC object.
        /// </summary>
        public static JsonObject CreateFromJsonString(string jsonString, bool validateCRC)
        {
            var obj = new Parser(new StringReader(jsonString)).ParseObject();

            if (validateCRC)
            {
                if (!obj.CheckCRC())
                {
                    Log.Error("CreateFromJsonString() - detected bad CRC.");
                    return JsonObject.CreateErrorObject("BadCRC",
                        "CRC for this object is incorrect.");
                }
            }

            return obj;
        }
        /// <summary>
        /// Also logs the message as a warning, so every parse or check failure leaves a log line
        /// even when the caller ignores the result.
        /// </summary>
        public static JsonObject CreateErrorObject(string errorCode,
            string error)
        {
            Log.Warn("JsonObject.CreateErrorObject() - error: {0}", error);

            var errorObject = new JsonObject();
            errorObject.Add(ErrorCodeKey, errorCode);
            errorObject.Add(ErrorKey, error);

            return errorObject;
        }
        /// <summary>
        /// With addCRC, SetCRC stores _CRC in this object's own Items before writing, so the object
        /// keeps that entry afterward and its Count grows by one the first time.
        /// </summary>
        public string ToJsonString(bool addCRC)
        {
            if (addCRC)
                SetCRC();

            // The StringWriter collects the whole document in memory; its ToString returns the
            // finished text.
            var sw = new StringWriter();
            var writer = new Writer(sw);
            this._Write(writer);
            sw.Flush();
            return sw.ToString();
        }
        static private bool _ValidateJSON(JsonObject obj, string jsonString)
        {
            if (JsonObject._ValidateJSON2(obj, jsonString))
                return true;

            Log.Error("_ValidateJSON() - failed: {0}", jsonString);
            return false;
        }
        /// <summary>
        /// Reparses with check value validation on, so the text must carry a correct _CRC. The
        /// counts then match only if obj already holds _CRC as well, for example after
        /// ToJsonString(true).
        /// </summary>
        static private bool _ValidateJSON2(JsonObject obj, string jsonString)
        {
            var reparsed = JsonObject.CreateFromJsonString(jsonString, true);
            // Comparing counts first catches keys that exist only in the reparsed copy, which the
            // loop below, driven by obj, would otherwise miss.
            if (obj.Count != reparsed.Count)
                return false;

            foreach (var kv in obj.Items)
            {
                string v;
                if (!reparsed.TryGetValue(kv.Key, out v))
                    return false;
                if (kv.Value != v)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Recomputes the hash over the current items and compares it with the stored string
        /// exactly, so any changed value, added key or removed key makes this false.
        /// </summary>
        internal bool CheckCRC()
        {
            string val;
            if (!this.TryGetValue(CRCKey, out val))
            {
                // no CRC, can't check
                return false;
            }

            var crc = this.GetCRC(null /* reason */);
            return (val == crc);
        }
        /// <summary>
        /// Calling this again gives the same value, because GetCRC(string) leaves out the _CRC
        /// entry it has just stored.
        /// </summary>
        internal string SetCRC()
        {
            var crc = GetCRC(null /* reason */);
            this.Add(CRCKey, crc);
            return crc;
        }
        /// <summary>
        /// Replaces carriage returns with 'R' and line feeds with 'N' in the hash text, so the
        /// result can sit on one line of a line-based format.
        /// </summary>
        internal static string GetCRC_NoNewLine(string s, string reason)
        {
            var crc = GetCRC(s, reason);
            if (crc.Contains('\r'))
                crc = crc.Replace('\r', 'R');
            if (crc.Contains('\n'))
                crc = crc.Replace('\n', 'N');
            return crc;
        }
        /// <summary>
        /// Hashes the ASCII bytes of s with MD5 and turns the 16 hash bytes back into a string
        /// through ASCII decoding; that string is the value stored under _CRC and compared by
        /// CheckCRC.
        /// </summary>
        internal static string GetCRC(string s, string reason)
        {
            var crypt = new MD5CryptoServiceProvider();
            var bytes = ASCIIEncoding.ASCII.GetBytes(s);
            bytes = crypt.ComputeHash(bytes);

            var asciiString = ASCIIEncoding.ASCII.GetString(bytes, 0, bytes.Length);
            // The extra logging runs only when a non-empty reason is passed and the license flag
            // is set; both GetCRC(string) call sites in this class pass null, so they never log
            // here.
            if (!string.IsNullOrEmpty(reason) &&
                (lorriRo.Licensing.License.ExperiencedCRCError))
            {
                // Writes the hash bytes as comma-separated decimal numbers, for example bytes 12,
                // 200 and 7 become "12,200,7" once Substring(1) drops the leading comma.
                var sb = new StringBuilder(s.Length * 5);
                foreach (byte b in bytes)
                {
                    sb.Append("," + b.ToString());
                }
                JsonObject.LastCRCData = sb.ToString().Substring(1);
                Log.Warn("CRC Data - {0}: {1}",
                    reason, LastCRCData);

                lorriRo.Licensing.License.LogStringBytesOnError("Md5Hash", asciiString);
                sb.Length = 0;
            }

            return asciiString;
        }
        /// <summary>
        /// Builds "key:value," for each item in ordinal key order, skipping _CRC; for {a:"1",
        /// b:"2"} the hashed text is "a:1,b:2,".
        /// </summary>
        internal string GetCRC(string reason)
        {
            var sb = new StringBuilder(this.Count * 40);

            foreach (var kv in this.Items)
            {
                if (kv.Key == JsonObject.CRCKey)
                    continue;

                sb.Append(kv.Key);
                sb.Append(":");
                sb.Append(kv.Value);
                sb.Append(",");
            }

            return GetCRC(sb.ToString(), reason);
        }

        /// <summary>
        /// Reads JSON text forward one character at a time with Peek for lookahead. charIndex
        /// counts the characters consumed and starts at -1, so the first character read has index
        /// 0.
        /// </summary>
        private class Parser
        {
            protected TextReader _reader;
            /// <summary>
            /// When true, '}' at the start of a pass ends the object, and values starting with '['
            /// or '{' become arrays or nested objects; when false, such values are read as plain
            /// values.
            /// </summary>
            public bool IsComposite = true;

            public Parser(TextReader reader)
            {
                _reader = reader;
            }
            int Read(ref int charIndex)
            {
                var c = _reader.Read();
                charIndex++;
                return c;
            }

            /// <summary>
            /// Skips whitespace and classifies one character. A result of 0 or below, meaning end
            /// of input or a NUL character, is reported as EOF, and any other unknown character
            /// throws FormatException.
            /// </summary>
            public TokenType ReadNextToken(ref int charIndex)
            {
                int c = Read(ref charIndex);

                while (c >= 0 && Char.IsWhiteSpace((char)c))
                    c = Read(ref charIndex);

                if (c <= 0)
                    return TokenType.EOF;

                switch (c)
                {
                    case '{':
                        return TokenType.BeginObject;
                    case '}':
                        return TokenType.EndObject;
                    case ':':
                        return TokenType.NameSeperator;
                    case ',':
                        return TokenType.ValueSeperator;
                    case '"':   //"
                        return TokenType.String;
                }

                throw new FormatException(string.Format("The character '{0}' does not start any valid token.", ((char)c).ToString()));
            }

            public virtual JsonObject ParseObject()
            {
                int charIndex = -1;
                return ParseObject(ref charIndex);
            }
            public virtual JsonObject ParseObject(ref int charIndex)
            {
                string name;
                TokenType token;
                JsonObject par = new JsonObject();

                try
                {
                    while (true)
                    {
                        // check to see if we are at the end of our object, if so
                        // don't read the next token.
                        char c1 = (char)this.Read(ref charIndex);
                        if (this.IsComposite && c1 == '}')
                            return par;
                        if (c1 == '"')
                            token = TokenType.String;
                        else
                            token = this.ReadNextToken(ref charIndex);

                        switch (token)
                        {
                            case TokenType.EndObject:
                                return par;
                            case TokenType.ValueSeperator:
                                continue;
                            case TokenType.String:
                                name = this.ParseString(false, ref charIndex);
                                // Consumes the ':' after the name without checking what character
                                // it is.
                                this.Read(ref charIndex);
                                break;
                            default:
                                Log.Error("ParseObject() - unexpected Token: {0}", token);
                                return par;
                        }

                        int next = this._reader.Peek();
                        // Any value not starting with a quote is read as raw text, so numbers,
                        // true, false and null are all stored as strings, such as "42" or "true".
                        bool isNumber = next != '"';

                        if (this.IsComposite)
                        {
                            var isContinue = false;
                            bool isNested = next == '{';
                            // A bracketed value has three forms: an empty array stored as an empty
                            // string, an array of strings joined with line feeds, or an array of
                            // objects stored in NestedObjects.
                            if (next == '[')
                            {
                                // array of objects?
                                this.Read(ref charIndex);
                                next = this._reader.Peek();
                                if (next == ']')
                                {
                                    // empty array!
                                    this.Read(ref charIndex);
                                    par.Add(name, String.Empty);
                                }
                                else if (next == '"')
                                {
                                    string s =  string.Empty;
                                    // ["x","y"] becomes "x\ny". The closing ']' is not consumed
                                    // here; the next pass reads it as c1 and lets ReadNextToken
                                    // classify the character that follows it.
                                    while (true)
                                    {
                                        this.Read(ref charIndex);
                                        s += this.ParseString(false, ref charIndex);
                                        next = this._reader.Peek();
                                        if (next == ',')
                                        {
                                            this.Read(ref charIndex);
                                            s += "\n";
                                        }
                                        else break;
                                    }
                                    par.Add(name, s);
                                }
                                else
                                {
                                    if (par.NestedObjects == null)
                                        par.NestedObjects = new SortedList<string, List<JsonObject>>();

                                    var list = new List<JsonObject>();
                                    // SortedList.Add throws on a repeated name, and the catch
                                    // below turns that into a CorruptJsonString error object.
                                    par.NestedObjects.Add(name, list);

                                    while (next == '{')
                                    {
                                        var obj = this.ParseObject(ref charIndex);
                                        list.Add(obj);

                                        next = this._reader.Peek();
                                        if (next == ',')
                                        {
                                            this.Read(ref charIndex);
                                            next = this._reader.Peek();
                                        }
                                    }
                                    if (next == ']')
                                    {
                                        this.Read(ref charIndex);
                                        next = this._reader.Peek();

                                        // A '}' right after the array closes the enclosing object,
                                        // so it is consumed here and the object returns, because
                                        // the next pass would not see it. A ',' is left for the
                                        // next pass to read.
                                        if (next == '}')
                                            this.Read(ref charIndex);
                                        else if (next != ',')
                                        {
                                            Log.Error("Json.ParseObject() - failed: {0}, {1}",
                                                (char)next, name);
                                            return par;
                                        }

                                        if (next == '}')
                                            return par;
                                    }
                                }
                                isContinue = true;
                            }
                            else if (isNested)
                            {
                                if (par.NestedObjects == null)
                                    par.NestedObjects = new SortedList<string, List<JsonObject>>();

                                // The recursive call consumes everything through the nested
                                // object's closing '}', so the outer loop resumes at the ',' or
                                // '}' that follows.
                                var obj = this.ParseObject(ref charIndex);
                                if (obj != null)
                                {
                                    var list = new List<JsonObject>();
                                    list.Add(obj);
                                    par.NestedObjects.Add(name, list);
                                }

                                isContinue = true;
                            }

                            if (isContinue)
                                continue;
                        }

                        // Consumes the opening quote of a string value; raw values have no quote
                        // to skip.
                        if (!isNumber)
                            this.Read(ref charIndex);

                        var value = this.ParseString(isNumber, ref charIndex);
                        par.Add(name, value);
                    }
                }
                catch (Exception x)
                {
                    Log.Error("JsonObject.ParseObject() - failed with Exception: {0}",
                        x);
                    return JsonObject.CreateErrorObject("CorruptJsonString",
                        "ParseObject failed with exception, could not parse jsonString");
                }
            }
            public void Close()
            {
                Dispose();
            }
            /// <summary>
            /// Disposes the reader and clears the field, so any later Read or Peek call on this
            /// Parser fails.
            /// </summary>
            protected void Dispose()
            {
                if (_reader != null)
                {
                    _reader.Dispose();
                    _reader = null;
                }
            }
            /// <summary>
            /// In string mode, reads up to and through the closing quote and decodes backslash
            /// escapes. In raw mode, it stops after a character whose lookahead is ',', '}' or a
            /// space, so "42," gives "42" and leaves the comma unread. Reaching end of input
            /// throws.
            /// </summary>
            string ParseString(bool isNumber, ref int charIndex)
            {
                int c;
                var builder = new StringBuilder();
                while ((c = Read(ref charIndex)) > -1)
                {
                    if (isNumber)
                    {
                        int n1 = this._reader.Peek();
                        // The terminating character is only peeked, not consumed, so the caller's
                        // next pass reads it as c1.
                        if (n1 == ',' || n1 == '}' || n1 == ' ')
                        {
                            builder.Append((char)c);
                            return builder.ToString();
                        }
                    }

                    if (c == '"')
                        return builder.ToString();
                    else if (c != '\\')
                        builder.Append((char)c);
                    else
                    {
                        c = Read(ref charIndex);
                        if (c < 0)
                            break;

                        switch (c)
                        {
                            case '"':
                                builder.Append('\"');
                                continue;
                            case '/':
                                builder.Append('/');
                                continue;
                            case '\\':
                                builder.Append('\\');
                                continue;
                            case 'b':
                                builder.Append('\b');
                                continue;
                            case 'f':
                                builder.Append('\f');
                                continue;
                            case 'n':
                                builder.Append('\n');
                                continue;
                            case 'r':
                                builder.Append('\r');
                                continue;
                            case 't':
                                builder.Append('\t');
                                continue;
                            case 'u':
                                // After the four hex digits, break leaves only the switch, and the
                                // loop goes on reading the string.
                                builder.Append(ParseUnicode(ref charIndex));
                                break;
                            default:
                                throw new FormatException("The input contains a malformed Json-String.");
                        }
                    }
                }
                throw new FormatException("The input contains a malformed Json-String.");
            }
            /// <summary>
            /// Combines four hex digits, most significant first; "00e9" gives 0&lt;&lt;12 |
            /// 0&lt;&lt;8 | 14&lt;&lt;4 | 9 = 0xE9. Fewer than four characters before end of input
            /// throws FormatException.
            /// </summary>
            char ParseUnicode(ref int charIndex)
            {
                int c1 = Read(ref charIndex);
                int c2 = Read(ref charIndex);
                int c3 = Read(ref charIndex);
                int c4 = Read(ref charIndex);
                if ((c1 > -1) && (c2 > -1) && (c3 > -1) && (c4 > -1))
                    return (char)(FromHex(c1) << 12 | FromHex(c2) << 8 | FromHex(c3) << 4 | FromHex(c4));
                else
                    throw new FormatException("The input contains a malformed character escape.");
            }
            /// <summary>
            /// Accepts upper- and lower-case hex digits; any other character throws, and
            /// ParseObject turns that into a CorruptJsonString error object.
            /// </summary>
            static int FromHex(int ch)
            {
                if (ch >= '0' && ch <= '9')
                    return ch - '0';
                else if (ch >= 'a' && ch <= 'f')
                    return ch - 'a' + 10;
                else if (ch >= 'A' && ch <= 'F')
                    return ch - 'A' + 10;
                else
                    throw new FormatException("The input contains a malformed hexadecimal character escape.");
            }

            public enum TokenType
            {
                BeginObject,
                EndObject,
                ValueSeperator,
                NameSeperator,
                String,
                EOF
            }
        }

        /// <summary>
        /// Streams JSON tokens to a TextWriter. Separators are decided only from the previous
        /// token, so callers must call WriteBeginObject, then WriteName and WriteValue pairs, then
        /// WriteEndObject.
        /// </summary>
        private class Writer
        {
            public enum JsonTokenType
            {
                None,
                BeginObject,
                EndObject,
                Name,
                Value
            }

            protected TextWriter _writer;
            /// <summary>
            /// The last token written; PreWrite reads it to decide whether a comma is needed before
            /// the next token.
            /// </summary>
            protected Writer.JsonTokenType _currentToken;
            public const char BeginArray = '[';
            public const char EndArray = ']';
            public const char BeginObject = '{';
            public const char EndObject = '}';
            public const char ValueSeperator = ',';
            public const char NameSeperator = ':';
            public Writer() : this(new StringWriter())
            {
            }
            public Writer(TextWriter writer)
            {
                _writer = writer;
                _currentToken = JsonTokenType.None;
            }

            public void WriteBeginObject()
            {
                PreWrite(JsonTokenType.BeginObject);
                _writer.Write(BeginObject);
                PostWrite(JsonTokenType.BeginObject);
            }
            public void WriteEndObject()
            {
                PreWrite(JsonTokenType.EndObject);
                _writer.Write(EndObject);
                PostWrite(JsonTokenType.EndObject);
            }
            public void WriteName(string value)
            {
                PreWrite(JsonTokenType.Name);
                _writer.Write(EncodeString(value));
                _writer.Write(NameSeperator);
                PostWrite(JsonTokenType.Name);
            }
            static private readonly char[] QUOTE_CHARS = { '"', '/', '\\', '\b', '\f', '\n', '\r', '\t' };
            public static string EncodeString(string s)
            {
                // Strings with nothing to escape skip the StringBuilder and are wrapped in quotes
                // directly.
                if (!ShouldEncode(s))
                    return "\"" + s + "\"";

                StringBuilder builder = new StringBuilder(s.Length);

                builder.Append('\"');

                for (int i = 0; i < s.Length; ++i)
                {
                    char c = s[i];
                    switch (c)
                    {
                        case '"':
                            builder.Append("\\\"");
                            continue;
                        case '/':
                            builder.Append("\\/");
                            continue;
                        case '\\':
                            builder.Append("\\\\");
                            continue;
                        case '\b':
                            builder.Append("\\b");
                            continue;
                        case '\f':
                            builder.Append("\\f");
                            continue;
                        case '\n':
                            builder.Append("\\n");
                            continue;
                        case '\r':
                            builder.Append("\\r");
                            continue;
                        case '\t':
                            builder.Append("\\t");
                            continue;
                    }

                    if (c > 127)
                        builder.AppendFormat("\\u{0}", ((int)c).ToString("X4"));
                    else
                        builder.Append(c);
                }

                builder.Append('\"');

                return builder.ToString();
            }
            /// <summary>
            /// Returns true when the string has any character above 127 or any character listed in
            /// QUOTE_CHARS.
            /// </summary>
            private static bool ShouldEncode(string s)
            {
                if (string.IsNullOrEmpty(s))
                    return false;

                for (int i = 0; i < s.Length; i++)
                    if (s[i] > 127 || Array.IndexOf(QUOTE_CHARS, s[i]) > -1)
                        return true;

                return false;
            }
            public void WriteValue(string value)
            {
                this.PreWrite(Writer.JsonTokenType.Value);
                var s = Writer.EncodeString(value);

                this._writer.Write(s);
                this.PostWrite(Writer.JsonTokenType.Value);
            }
            public void Close()
            {
                Dispose();
            }
            public override string ToString()
            {
                return _writer.ToString();
            }
            /// <summary>
            /// Writes a comma only after a value and never before a closing brace, giving
            /// {"a":"1","b":"2"} with no trailing comma.
            /// </summary>
            protected virtual void PreWrite(JsonTokenType token)
            {
                if (_currentToken == JsonTokenType.Value && token != JsonTokenType.EndObject)
                    _writer.Write(ValueSeperator);
            }
            protected virtual void PostWrite(JsonTokenType token)
            {
                _currentToken = token;
            }
            protected void Dispose()
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }
        /// <summary>
        /// Set by GetCRC(string, string) to the comma-separated decimal hash bytes of the last
        /// logged hash; it stays null until that logging path runs.
        /// </summary>
        internal static string LastCRCData;
    }
}
