using System.Globalization;
using System.Text;

namespace FenteZo.Core.Scripting;

/// <summary>
/// Turns script text into the tokens <see cref="ScriptParser"/> reads. Keywords are looked up
/// through the <see cref="LanguageProfile"/> (aliases such as "end if", "run" or "&amp;&amp;" read
/// as their canonical keyword), except right after a '.', where every word is a member name.
/// Strings are in double or single quotes and may span lines; numbers are int, or float when
/// they have a decimal part. Comments run from the profile's comment marker ('#') or '//' to the
/// end of the line. Each line break is one NewLine token, and the list always ends with EOF.
/// </summary>
public class ScriptLexer
{
    /// <summary>Canonical keyword -> token type.</summary>
    private static readonly Dictionary<string, TokenType> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["if"] = TokenType.If, ["then"] = TokenType.Then, ["else"] = TokenType.Else,
        ["elseif"] = TokenType.ElseIf, ["endif"] = TokenType.EndIf,
        ["and"] = TokenType.And, ["or"] = TokenType.Or, ["not"] = TokenType.Not,
        ["true"] = TokenType.True, ["false"] = TokenType.False,
        ["repeat"] = TokenType.Repeat, ["times"] = TokenType.Times, ["endrepeat"] = TokenType.EndRepeat,
        ["foreach"] = TokenType.ForEach, ["in"] = TokenType.In, ["endforeach"] = TokenType.EndForEach,
        ["next"] = TokenType.Next, ["call"] = TokenType.Call, ["exit"] = TokenType.Exit,
        ["function"] = TokenType.Function, ["endfunction"] = TokenType.EndFunction, ["return"] = TokenType.Return,
        ["let"] = TokenType.Let, ["set"] = TokenType.Set, ["to"] = TokenType.To,
        ["sort"] = TokenType.Sort, ["by"] = TokenType.By,
        ["ascending"] = TokenType.Ascending, ["descending"] = TokenType.Descending,
        ["breakloop"] = TokenType.BreakLoop,
        ["add"] = TokenType.Add, ["subtract"] = TokenType.Subtract,
        ["multiply"] = TokenType.Multiply, ["divide"] = TokenType.Divide,
    };

    private readonly string _source;
    private readonly Dictionary<string, string> _lookup;
    private readonly string _comment;
    private readonly List<Token> _tokens = new();
    private int _pos;
    private int _line = 1;

    public ScriptLexer(string source, LanguageProfile? profile = null)
    {
        _source = source ?? string.Empty;
        profile ??= LanguageProfile.Default();
        _lookup = profile.KeywordLookup;
        _comment = string.IsNullOrEmpty(profile.KwComment) ? "#" : profile.KwComment;
    }

    /// <summary>Reads the whole text. Throws <see cref="ScriptException"/> on an unterminated
    /// string or a character the language does not use.</summary>
    public List<Token> Tokenise()
    {
        while (_pos < _source.Length)
        {
            char c = _source[_pos];
            if (c == '\r' || c == '\n')
            {
                // "\r\n" is one line break.
                _pos += c == '\r' && Peek(1) == '\n' ? 2 : 1;
                Add(TokenType.NewLine, "\n", null);
                _line++;
            }
            else if (char.IsWhiteSpace(c))
            {
                _pos++;
            }
            else if (At(_comment) || At("//"))
            {
                while (_pos < _source.Length && _source[_pos] != '\n' && _source[_pos] != '\r')
                    _pos++;
            }
            else if (c == '"' || c == '\'')
            {
                ReadString(c);
            }
            else if (char.IsDigit(c))
            {
                ReadNumber();
            }
            else if (char.IsLetter(c) || c == '_')
            {
                ReadWord();
            }
            else
            {
                ReadSymbol(c);
            }
        }

        Add(TokenType.EOF, string.Empty, null);
        return _tokens;
    }

    private char Peek(int offset) => _pos + offset < _source.Length ? _source[_pos + offset] : '\0';

    private bool At(string text) => string.CompareOrdinal(_source, _pos, text, 0, text.Length) == 0;

    private void Add(TokenType type, string lexeme, object? literal) =>
        _tokens.Add(new Token(type, lexeme, literal, _line));

    private void ReadString(char quote)
    {
        int start = _pos;
        int startLine = _line;
        var sb = new StringBuilder();
        _pos++;
        while (_pos < _source.Length && _source[_pos] != quote)
        {
            char c = _source[_pos];
            // A backslash escapes a quote or another backslash; any other pair is kept as written.
            if (c == '\\' && (Peek(1) == quote || Peek(1) == '\\'))
            {
                sb.Append(Peek(1));
                _pos += 2;
                continue;
            }
            if (c == '\n') _line++;
            sb.Append(c);
            _pos++;
        }
        if (_pos >= _source.Length)
            throw new ScriptException($"Unterminated string at line {startLine}");
        _pos++;
        _tokens.Add(new Token(TokenType.String, _source[start.._pos], sb.ToString(), startLine));
    }

    private void ReadNumber()
    {
        int start = _pos;
        while (char.IsDigit(Peek(0))) _pos++;
        bool isDecimal = Peek(0) == '.' && char.IsDigit(Peek(1));
        if (isDecimal)
        {
            _pos++;
            while (char.IsDigit(Peek(0))) _pos++;
        }
        string text = _source[start.._pos];
        object value = !isDecimal && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int i)
            ? (object)i
            : float.Parse(text, CultureInfo.InvariantCulture);
        Add(TokenType.Number, text, value);
    }

    private void ReadWord()
    {
        int start = _pos;
        string word = ReadName();
        // After '.' a word is a member (Audio.Stop, Player.Score), never a keyword.
        if (_tokens.Count > 0 && _tokens[^1].Type == TokenType.Dot)
        {
            Add(TokenType.Identifier, word, null);
            return;
        }

        // Two-word spellings ("end if", "for each") win over the first word alone.
        int afterWord = _pos;
        while (Peek(0) == ' ' || Peek(0) == '\t') _pos++;
        if (char.IsLetter(Peek(0)) || Peek(0) == '_')
        {
            string pair = word + " " + ReadName();
            if (TryKeyword(pair, out TokenType pairType))
            {
                Add(pairType, _source[start.._pos], null);
                return;
            }
        }
        _pos = afterWord;

        Add(TryKeyword(word, out TokenType type) ? type : TokenType.Identifier, word, null);
    }

    private string ReadName()
    {
        int start = _pos;
        while (_pos < _source.Length && (char.IsLetterOrDigit(_source[_pos]) || _source[_pos] == '_'))
            _pos++;
        return _source[start.._pos];
    }

    private bool TryKeyword(string spelling, out TokenType type)
    {
        string canonical = _lookup.TryGetValue(spelling, out string? k) ? k : spelling;
        return Keywords.TryGetValue(canonical, out type);
    }

    private void ReadSymbol(char c)
    {
        char next = Peek(1);
        (TokenType type, int length) = c switch
        {
            '(' => (TokenType.LParen, 1),
            ')' => (TokenType.RParen, 1),
            ',' => (TokenType.Comma, 1),
            '.' => (TokenType.Dot, 1),
            '%' => (TokenType.Percent, 1),
            '+' => next == '=' ? (TokenType.PlusAssign, 2) : (TokenType.Plus, 1),
            '-' => next == '=' ? (TokenType.MinusAssign, 2) : (TokenType.Minus, 1),
            '*' => next == '=' ? (TokenType.StarAssign, 2) : (TokenType.Star, 1),
            '/' => next == '=' ? (TokenType.SlashAssign, 2) : (TokenType.Slash, 1),
            '=' => next == '=' ? (TokenType.Equals, 2) : (TokenType.Equals, 1),
            '!' when next == '=' => (TokenType.NotEquals, 2),
            '<' => next == '=' ? (TokenType.LessEqual, 2) : next == '>' ? (TokenType.NotEquals, 2) : (TokenType.Less, 1),
            '>' => next == '=' ? (TokenType.GreaterEqual, 2) : (TokenType.Greater, 1),
            _ => (TokenType.EOF, 0)
        };

        // Symbol spellings of keywords from the profile: "&&", "||", "!".
        if (length == 0)
        {
            if (_pos + 1 < _source.Length && TryKeyword(_source.Substring(_pos, 2), out type)) length = 2;
            else if (TryKeyword(c.ToString(), out type)) length = 1;
            else throw new ScriptException($"Unexpected character '{c}' at line {_line}");
        }

        Add(type, _source.Substring(_pos, length), null);
        _pos += length;
    }
}
