namespace FenteZo.Core.Scripting;

/// <summary>
/// One token of a script: its kind, the source text it was read from, the value of a number or
/// string literal (null otherwise) and the 1-based line it starts on.
/// </summary>
public sealed record Token(TokenType Type, string Lexeme, object? Literal, int Line);
