/*
 * Token kinds produced from script text, grouped as literals, names, keywords, operators and
 * punctuation. Keywords cover conditionals, loops, calls, functions, assignment and sorting.
 */
using FenteZo.Core.Services;

namespace FenteZo.Core.Scripting;

public enum TokenType
{
    // Literals
    Number,
    String,
    Boolean,

    // Names
    Identifier,

    // Keywords
    If,
    Then,
    Else,
    ElseIf,
    EndIf,
    And,
    Or,
    Not,
    True,
    False,
    Repeat,
    Times,
    EndRepeat,
    ForEach,
    In,
    EndForEach,
    Next,
    Call,
    Exit,
    Function,
    EndFunction,
    Return,
    Let,
    Set,
    To,
    Sort,
    By,
    Ascending,
    Descending,
    BreakLoop,
    /// <summary>
    /// Compound assignment tokens sit with the keywords, not the operators.
    /// </summary>
    PlusAssign,
    MinusAssign,
    StarAssign,
    SlashAssign,
    Percent,
    Add,
    Subtract,
    Multiply,
    Divide,
    Game,
    Assign,

    // Operators
    Equals,
    NotEquals,
    Less,
    LessEqual,
    Greater,
    GreaterEqual,
    Plus,
    Minus,
    Star,
    Slash,

    // Punctuation
    LParen,
    RParen,
    Comma,
    Dot,
    Hash,
    NewLine,
    EOF
}
