/*
 * Splits text from a TextReader into typed tokens, one line at a time, for the command language.
 * The constructor reads the first non-empty line. Next skips whitespace, crossing lines when it
 * has to, then tries each entry of tokenDefinitions in order against the start of the unread text
 * and takes the first one that matches a non-empty prefix. NextOnLine, NextWordOnLine and
 * RestOfLine read only from the current line and stop at its end; they rely on InternalPosition
 * being reset to 0 when a line is finished. LineNumber and Position report where the latest token
 * began, and text that no definition matches raises ParseException.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DorsaZo
{
    /// <summary>
    /// Overrides Message so that the property returns exactly the text given to the constructor;
    /// Next and NextOnLine throw it when no token definition matches the unread text.
    /// </summary>
    public sealed class ParseException : Exception
    {
        public override string Message { get; }

        public ParseException(string message)
        {
            this.Message = message;
        }
    }

    public sealed class Lexer : IDisposable
    {
        /// <summary>
        /// A matcher returns the length of its match at the very start of text, or 0 when there is
        /// none; callers treat a length of 0 as no match.
        /// </summary>
        public interface IMatcher
        {
            int Match(string text);
        }

        private sealed class RegexMatcher : IMatcher
        {
            private readonly Regex regex;
            public RegexMatcher(string regex)
            {
                // Prefixing ^ anchors the pattern to the start of the unread text, so a token is
                // never found further along the line; without it, "abc 12" could match the number
                // pattern at "12" and skip "abc".
                this.regex = new Regex($"^{regex}");
            }
            public int Match(string text)
            {
                Match match = this.regex.Match(text);
                // A failed match returns 0, and so does a successful match of zero length, so an
                // empty match never produces a token.
                if (!match.Success)
                {
                    return 0;
                }

                return match.Length;
            }

            public override string ToString()
            {
                return this.regex.ToString();
            }
        }
        /// <summary>
        /// Holds the text of the most recent token returned by Next or NextOnLine; NextWordOnLine
        /// and RestOfLine leave it unchanged.
        /// </summary>
        public string TokenContents { get; private set; }
        public TokenType Token { get; private set; }
        /// <summary>
        /// LineNumber and Position give where the latest token began, with Position counted from 0.
        /// The Internal pair tracks the read cursor and moves ahead of them once a token is
        /// consumed.
        /// </summary>
        public int LineNumber { get; private set; }
        private int InternalLineNumber { get; set; }
        public int Position { get; private set; }

        private int InternalPosition { get; set; }

        /// <summary>
        /// Holds the whole line being read and stays intact while lineRemaining shrinks; it is null
        /// once the reader has no more lines.
        /// </summary>
        public string CurrentLine { get; private set; }
        private readonly TextReader reader;
        /// <summary>
        /// Holds the unread tail of the current line. An empty string means the line is used up,
        /// and null means the reader has no more lines.
        /// </summary>
        private string lineRemaining;

        public sealed class TokenDefinition
        {
            public readonly IMatcher Matcher;
            public readonly TokenType Token;

            public TokenDefinition(string regex, TokenType token)
            {
                this.Matcher = new RegexMatcher(regex);
                this.Token = token;
            }
        }

        private readonly TokenDefinition[] tokenDefinitions = new TokenDefinition[]
        {
            new TokenDefinition("([\"'])(?:\\\\\\1|.)*?\\1", TokenType.StringValue),
            new TokenDefinition("([“])(?:\\\\\\1|.)*?[”]", TokenType.StringValue),
            new TokenDefinition("%([A-Za-z_][A-Za-z0-9_]*)%", TokenType.VariableValue),
            new TokenDefinition("%([A-Za-z_][A-Za-z0-9_]*-\\d+)%", TokenType.VariableValue),
            new TokenDefinition("[A-Za-z]+-\\d+", TokenType.Handle),
            new TokenDefinition("(?:[0-9]{1,3}\\.){3}[0-9]{1,3}", TokenType.IPAddr),
            new TokenDefinition("\\d+(\\.\\d*)?", TokenType.NumberValue),
            new TokenDefinition("[-+*/]", TokenType.MathOperator),
            new TokenDefinition("<>", TokenType.NotEquals),
            new TokenDefinition("!=", TokenType.NotEquals),
            new TokenDefinition("<=", TokenType.LessOrEqual),
            new TokenDefinition(">=", TokenType.GreaterOrEqual),
            new TokenDefinition("=", TokenType.Equals),
            new TokenDefinition("<", TokenType.LessThan),
            new TokenDefinition(">", TokenType.GreaterThan),
            new TokenDefinition("contains", TokenType.Contains),
            new TokenDefinition("does not contain", TokenType.NotContains),
            new TokenDefinition("\\(", TokenType.OpenParenthesis),
            new TokenDefinition("\\)", TokenType.CloseParenthesis),
            new TokenDefinition("\\s+", TokenType.WhiteSpace),
            new TokenDefinition("@?:\\S+", TokenType.Label),
            new TokenDefinition("@?[Aa][Dd][Dd][Mm][Ee][Mm][Bb][Ee][Rr]\\b", TokenType._AddMember),
            new TokenDefinition("@?[Cc][Dd]\\b", TokenType._CD),
            new TokenDefinition("@?[Cc][Ll][Ee][Aa][Rr][Cc][Aa][Cc][Hh][Ee]\\b", TokenType._Clearcache),
            new TokenDefinition("@?[Cc][Ll][Ss]\\b", TokenType._CLS),
            new TokenDefinition("@?[Cc][Oo][Pp][Yy]\\b", TokenType._Copy),
            new TokenDefinition("@?[Cc][Rr][Ee][Aa][Tt][Ee][Gg][Rr][Oo][Uu][Pp]\\b", TokenType._CreateGroup),
            new TokenDefinition("@?[Cc][Rr][Ee][Aa][Tt][Ee][Uu][Ss][Ee][Rr]\\b", TokenType._CreateUser),
            new TokenDefinition("@?[Dd][Ee][Ll][Ee][Tt][Ee]\\b", TokenType._Delete),
            new TokenDefinition("@?[Dd][Ee][Ll]\\b", TokenType._Delete),
            new TokenDefinition("@?[Dd][Ee][Ll][Ee][Tt][Ee][Gg][Rr][Oo][Uu][Pp]\\b", TokenType._DeleteGroup),
            new TokenDefinition("@?[Dd][Ee][Ll][Ee][Tt][Ee][Uu][Ss][Ee][Rr]\\b", TokenType._DeleteUser),
            new TokenDefinition("@?[Dd][Ii][Rr]\\b", TokenType._Dir),
            new TokenDefinition("@?[Dd][Ii][Ss][Oo][Ww][Nn]\\b", TokenType._Disown),
            new TokenDefinition("@?[Ee][Cc][Hh][Oo]\\b", TokenType._Echo),
            new TokenDefinition("@?[Ee][Dd][Ii][Tt]\\b", TokenType._Edit),
            new TokenDefinition("@?[Ee][Rr][Rr][Oo][Rr][Dd][Ll][Gg]\\b", TokenType._Errordlg),
            new TokenDefinition("@?[Ee][Vv][Ee][Nn][Tt][Ll][Oo][Gg]\\b", TokenType._Eventlog),
            new TokenDefinition("@?[Ee][Xx][Ee][Cc]\\b", TokenType._Exec),
            new TokenDefinition("@?[Ee][Xx][Ii][Tt]\\b", TokenType._Exit),
            new TokenDefinition("@?[Gg][Ee][Tt]\\b", TokenType._Get),
            new TokenDefinition("@?[Gg][Ee][Tt][Hh][Aa][Nn][Dd][Ll][Ee]\\b", TokenType._GetHandle),
            new TokenDefinition("@?[Gg][Ee][Tt][Pp][Aa][Rr][Aa][Mm]\\b", TokenType._GetParam),
            new TokenDefinition("@?[Gg][Ee][Tt][Pp][Rr][Oo][Pp][Ss]\\b", TokenType._GetProps),
            new TokenDefinition("@?[Gg][Ee][Tt][Ss][Cc][Hh][Ee][Mm][Aa]\\b", TokenType._GetSchema),
            new TokenDefinition("@?[Gg][Oo][Tt][Oo]\\b", TokenType._Goto),
            new TokenDefinition("@?[Hh][Ee][Ll][Pp]\\b", TokenType._Help),
            new TokenDefinition("@?[Hh][Ii][Ss][Tt][Oo][Rr][Yy]\\b", TokenType._History),
            new TokenDefinition("@?[Ii][Ff]\\b", TokenType._If),
            new TokenDefinition("@?[Tt][Hh][Ee][Nn]\\b", TokenType._Then),
            new TokenDefinition("@?[Ll][Cc][Dd]\\b", TokenType._LCD),
            new TokenDefinition("@?[Ll][Dd][Ii][Rr]\\b", TokenType._LDir),
            new TokenDefinition("@?[Ll][Ee][Tt]\\b", TokenType._Let),
            new TokenDefinition("@?[Ll][Ii][Nn][Ee][Aa][Gg][Ee]\\b", TokenType._Lineage),
            new TokenDefinition("@?[Ll][Ii][Ss][Tt][Rr][Ee][Nn][Dd][Ii][Tt][Ii][Oo][Nn][Ss]\\b", TokenType._ListRenditions),
            new TokenDefinition("@?[Ll][Oo][Cc][Kk]\\b", TokenType._Lock),
            new TokenDefinition("@?[Ll][Oo][Gg][IiOo][Nn]\\b", TokenType._Login),
            new TokenDefinition("@?[Ll][Oo][Gg][Oo][UuFf][TtFf]\\b", TokenType._Logout),
            new TokenDefinition("@?[Ll][Oo][Pp][Ee][Nn]\\b", TokenType._LOpen),
            new TokenDefinition("@?[Mm][Aa][Pp][Ss][Ee][Rr][Vv][Ee][Rr]\\b", TokenType._Mapserver),
            new TokenDefinition("@?[Mm][Kk][Dd][Ii][Rr]\\b", TokenType._Mkdir),
            new TokenDefinition("@?[Mm][Oo][Vv][Ee]\\b", TokenType._Move),
            new TokenDefinition("@?[Nn][Ee][Ww][Vv][Ee][Rr][Ss][Ii][Oo][Nn]\\b", TokenType._NewVersion),
            new TokenDefinition("@?[Oo][Pp][Ee][Nn]\\b", TokenType._Open),
            new TokenDefinition("@?[Pp][Aa][Uu][Ss][Ee]\\b", TokenType._Pause),
            new TokenDefinition("@?[Pp][Rr][Oo][Gg][Rr][Ee][Ss][Ss]\\b", TokenType._Progress),
            new TokenDefinition("@?[Pp][Rr][Oo][Mm][Pp][Tt]\\b", TokenType._Prompt),
            new TokenDefinition("@?[Pp][Uu][Tt]\\b", TokenType._Put),
            new TokenDefinition("@?[Rr][Ee][Mm][Oo][Vv][Ee][Mm][Ee][Mm][Bb][Ee][Rr]\\b", TokenType._RemoveMember),
            new TokenDefinition("@?[Rr][Ee][Mm][Oo][Vv][Ee][Pp][Rr][Oo][Pp][Ss]\\b", TokenType._RemoveProps),
            new TokenDefinition("@?[Rr][Ee][Nn][Aa][Mm][Ee]\\b", TokenType._Rename),
            new TokenDefinition("@?[Rr][Ee][Pp][Ll][Ii][Cc][Aa][Tt][Ee]\\b", TokenType._Replicate),
            new TokenDefinition("@?[Rr][Ee][Ss][Uu][Mm][Ee][Oo][Nn][Ee][Rr][Rr][Oo][Rr]\\b", TokenType._ResumeOnError),
            new TokenDefinition("@?[Ss][Ee][Aa][Rr][Cc][Hh]\\b", TokenType._Search),
            new TokenDefinition("@?[Ss][Ee][Tt][Aa][Cc][Cc][Ee][Ss][Ss]\\b", TokenType._SetAccess),
            new TokenDefinition("@?[Ss][Ee][Tt][Pp][Aa][Rr][Aa][Mm]\\b", TokenType._SetParam),
            new TokenDefinition("@?[Ss][Ee][Tt][Pp][Rr][Oo][Pp][Ss]\\b", TokenType._SetProps),
            new TokenDefinition("@?[Ss][Tt][Aa][Tt][Uu][Ss][Cc][Hh][Ee][Cc][Kk]\\b", TokenType._StatusCheck),
            new TokenDefinition("@?[Ss][Ww][Ii][Tt][Cc][Hh][Tt][Oo]\\b", TokenType._SwitchTo),
            new TokenDefinition("@?[Tt][Rr][Ee][Ee]\\b", TokenType._Tree),
            new TokenDefinition("@?[Uu][Nn][Ll][Oo][Cc][Kk]\\b", TokenType._Unlock),
            new TokenDefinition("@?[Uu][Nn][Mm][Aa][Pp][Ss][Ee][Rr][Vv][Ee][Rr]\\b", TokenType._UnMapServer),
            new TokenDefinition("@?[Uu][Pp][Dd][Aa][Tt][Ee][Ss][Cc][Hh][Ee][Mm][Aa]\\b", TokenType._UpdateSchema),
            new TokenDefinition("@?[Ww][Ee][Bb][Ll][Oo][Gg][Ii][Nn]\\b", TokenType._WebLogin),
            new TokenDefinition("@?[Ww][Rr][Ii][Tt][Ee][Ll][Oo][Gg]\\b", TokenType._WriteLog),
            new TokenDefinition("#.*", TokenType.Comment),
            new TokenDefinition("[Hh][Tt][Tt][Pp][Ss]?://\\S*", TokenType.URL),
            new TokenDefinition("[A-Za-z]:\\S+", TokenType.DrivePath),
            new TokenDefinition("[A-Za-z][A-Za-z0-9_]*", TokenType.Symbol),
        };

        public Lexer(TextReader reader, int startingLineNumber)
        {
            this.reader = reader;
            this.InternalLineNumber = startingLineNumber - 1;
            this.InternalPosition = 0;
            this.LineNumber = startingLineNumber - 1;
            this.Position = 0;
            this.NextLine();
        }

        /// <summary>
        /// Reads lines until one is non-empty or the reader ends, counting each line read so that
        /// skipped blank lines still advance the line number, and resets the cursor to column 0. A
        /// line holding only spaces is not empty here; the whitespace skip in Next finishes it.
        /// </summary>
        private void NextLine()
        {
            do
            {
                this.lineRemaining = reader.ReadLine();
                this.CurrentLine = this.lineRemaining;
                ++this.InternalLineNumber;
                this.InternalPosition = 0;
            } while ((this.lineRemaining != null) && (this.lineRemaining.Length == 0));
        }
        private static readonly Regex Whitespace = new Regex(@"^\s+");

        /// <summary>
        /// Advances to the next token anywhere in the input, moving across lines as needed, and
        /// returns false at the end of input.
        /// </summary>
        public bool Next()
        {
            if (this.lineRemaining == null)
            {
                return false;
            }
            else if (this.lineRemaining.Length == 0)
            {
                // An empty line that is not null is left behind by NextOnLine, NextWordOnLine or
                // RestOfLine when they use up a line without moving on.
                this.NextLine();
            }

            // Skip the whitespace
            while (this.lineRemaining != null)
            {
                var match = Whitespace.Match(this.lineRemaining);
                if (!match.Success)
                {
                    break;
                }

                this.InternalPosition += match.Length;
                this.lineRemaining = this.lineRemaining.Substring(match.Length);
                // A line ending in whitespace is finished here, so the loop carries on into the
                // next line; trailing spaces and whitespace-only lines therefore never yield a
                // token.
                if (this.lineRemaining.Length == 0)
                {
                    this.NextLine();
                }
            }

            if (this.lineRemaining == null)
            {
                return false;
            }

            foreach (var tokenDefinition in this.tokenDefinitions)
            {
                // The start is recorded before matching, so the reported position is the token's
                // start and the error below points at the unmatched text. The message adds 1 to
                // give a 1-based column.
                this.LineNumber = this.InternalLineNumber;
                this.Position = this.InternalPosition;
                int length = tokenDefinition.Matcher.Match(this.lineRemaining);
                if (length > 0)
                {
                    this.InternalPosition += length;
                    this.Token = tokenDefinition.Token;
                    this.TokenContents = this.lineRemaining.Substring(0, length);
                    this.lineRemaining = this.lineRemaining.Substring(length);
                    // Moving to the next line straight away resets InternalPosition to 0. That is
                    // how NextOnLine and the other on-line readers tell that the token just read
                    // was the last one on its line.
                    if (this.lineRemaining.Length == 0)
                    {
                        this.NextLine();
                    }
                    return true;
                }
            }
            throw new ParseException(
                $"Unable to match against any tokens at line {this.LineNumber} position {this.Position+1} \"{this.lineRemaining}\"");
        }
        
        /// <summary>
        /// Works like Next but never crosses into another line: it returns false at the end of the
        /// current line, and also right after construction, before any Next call.
        /// </summary>
        public bool NextOnLine()
        {
            if ((this.lineRemaining == null) || (this.lineRemaining.Length == 0))
            {
                return false;
            }
            else if (this.InternalPosition == 0)
            {
                // InternalPosition 0 means Next already moved to a fresh line after the last
                // token, so the previous token ended its line.
                return false;
            }

            // Skip the whitespace
            while (this.lineRemaining != null)
            {
                var match = Whitespace.Match(this.lineRemaining);
                if (!match.Success)
                {
                    break;
                }

                this.InternalPosition += match.Length;
                this.lineRemaining = this.lineRemaining.Substring(match.Length);
                if (this.lineRemaining.Length == 0)
                {
                    // Trailing whitespace ends the line for this reader; lineRemaining is left
                    // empty, so the next call to Next moves on to the following line.
                    return false;
                }
            }

            foreach (var tokenDefinition in this.tokenDefinitions)
            {
                this.LineNumber = this.InternalLineNumber;
                this.Position = this.InternalPosition;
                int length = tokenDefinition.Matcher.Match(this.lineRemaining);
                if (length > 0)
                {
                    this.InternalPosition += length;
                    this.Token = tokenDefinition.Token;
                    this.TokenContents = this.lineRemaining.Substring(0, length);
                    this.lineRemaining = this.lineRemaining.Substring(length);
                    // Unlike Next, this does not call NextLine: the line stays current with an
                    // empty remainder until Next is called.
                    return true;
                }
            }

            throw new ParseException(
                $"Unable to match against any tokens at line {this.LineNumber} position {this.Position+1} \"{this.lineRemaining}\"");
        }

        /// <summary>
        /// Returns the next word on the current line as raw text, bypassing the token definitions
        /// and without updating Token, TokenContents, LineNumber or Position; it returns null when
        /// the line is finished.
        /// </summary>
        public string NextWordOnLine()
        {
            if ((this.lineRemaining == null) || (this.lineRemaining.Length == 0))
            {
                return null;
            }
            else if (this.InternalPosition == 0)
            {
                return null;
            }

            // Skip the whitespace
            while (this.lineRemaining != null)
            {
                var match = Whitespace.Match(this.lineRemaining);
                if (!match.Success)
                {
                    break;
                }

                this.InternalPosition += match.Length;
                this.lineRemaining = this.lineRemaining.Substring(match.Length);
                if (this.lineRemaining.Length == 0)
                {
                    return null;
                }
            }

            // A quoted word comes back without its surrounding quotes: for "my file.txt" x the
            // result is my file.txt and the cursor stops before " x". Escaped quotes inside stay
            // as written, so "a\"b" gives a\"b.
            Regex regex = new Regex("^^([\"'])(?:\\\\\\1|.)*?\\1");
            Match m = regex.Match(this.lineRemaining);
            if (!m.Success)
            {
                // Falls back to typographic double quotes, opening with “ and closing with ”.
                regex = new Regex("^^([“])(?:\\\\\\1|.)*?[”]");
                m = regex.Match(this.lineRemaining);
            }
            if (m.Success)
            {
                var ret = this.lineRemaining.Substring(1, m.Length-2);
                this.InternalPosition += m.Length;
                this.lineRemaining = this.lineRemaining.Substring(m.Length);
                return ret;
            }

            // Otherwise the word is the run of non-whitespace characters; an unclosed quote such
            // as "abc is returned with its quote mark.
            regex = new Regex(@"^(\S+)");
            m = regex.Match(this.lineRemaining);
            if (m.Success)
            {
                    var ret = this.lineRemaining.Substring(0, m.Length);
                    this.InternalPosition += m.Length;
                    this.lineRemaining = this.lineRemaining.Substring(m.Length);
                    return ret;
            }
            return null;
        }

        /// <summary>
        /// Returns everything left on the current line exactly as it is, including any leading
        /// whitespace, and empties the line so the next Next call reads the following line. It
        /// returns an empty string if the line is already finished or the previous token ended it.
        /// </summary>
        public String RestOfLine()
        {
            if ((this.lineRemaining == null) || (this.lineRemaining.Length == 0))
            {
                return String.Empty;
            }
            else if (this.InternalPosition == 0)
            {
                return String.Empty;
            }

            var ret = this.lineRemaining;
            this.lineRemaining = String.Empty;
            this.InternalPosition += ret.Length;
            return ret;
        }

        /// <summary>
        /// Disposes the reader passed to the constructor, so the lexer owns that reader.
        /// </summary>
        public void Dispose()
        {
            this.reader.Dispose();
        }
    }
}
