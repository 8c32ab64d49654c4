using System;

namespace UnityQuickSheet
{
    /// <summary>
    /// Used to tag around patterns in streams.
    /// </summary>
    public class Token
    {
        /// <summary>
        /// Instantiates a new instance of the FieldToken class.
        /// </summary>
        /// <param name="type">The RegularExpressions type of the token</param>
        /// <param name="value">The matched string</param>
        public Token(TokenType type, string value)
        {
            // Both properties are set only here; their private setters keep a token unchanged from
            // outside after construction.
            Value = value;
            Type = type;
        }

        /// <summary>
        /// Gets the string value of the token.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Gets the RegularExpressions type of the token.
        /// </summary>
        public TokenType Type { get; private set; }
    }

}
