/*
 * Token kinds of CSS syntax, including the BadString and BadUrl error kinds, each side of
 * brackets, parens and braces, and EndOfFile.
 */
using System;
using System.Buffers;

namespace JalleDor.Css.Syntax;

public enum CssTokenType : byte {
    Ident,
    Function,
    AtKeyword,
    Hash,
    String,
    BadString,
    Url,
    BadUrl,
    Delim,
    Number,
    Percentage,
    Dimension,
    Whitespace,
    CDO,
    CDC,
    Colon,
    Semicolon,
    Comma,
    LeftBracket,
    RightBracket,
    LeftParen,
    RightParen,
    LeftBrace,
    RightBrace,
    EndOfFile,
}
