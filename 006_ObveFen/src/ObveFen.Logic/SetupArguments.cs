namespace ObveFen.Logic
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// The setup's command line, tokenized by the Microsoft C runtime rules.
    /// </summary>
    /// <remarks>
    /// <see cref="EngineArgumentsWithoutOwnSwitches"/> re-quotes the kept tokens so the
    /// engine's own tokenizer recovers the same words.
    /// </remarks>
    public sealed class SetupArguments
    {
        /// <summary>
        /// A token with this prefix carries the install folder. EngineArgumentsWithoutOwnSwitches
        /// drops it, together with /uninstall.
        /// </summary>
        public const string WorkerSwitch = "/DALVOTO-INSTDIR=";

        private SetupArguments(string tail, System.Collections.Generic.List<string> tokens)
        {
            Tail = tail;
            Tokens = tokens;
        }

        /// <summary>The verbatim text after the program name.</summary>
        public string Tail { get; }

        /// <summary>The unquoted tokens of the tail.</summary>
        public IReadOnlyList<string> Tokens { get; }

        /// <summary>
        /// This is a case-sensitive exact match, unlike Has, so "/s" does not turn on silent mode.
        /// </summary>
        public bool Silent => Tokens.Contains("/S");

        public bool Uninstall => Has("/uninstall");

        public bool AllUsers => Has("/ALLUSERS");

        public bool Purge => Has("/PURGE");

        /// <summary>The /LICENSE= value; null when absent.</summary>
        public string License => Value("/LICENSE=");

        public string Log => Value("/LOG=");

        /// <summary>The /REVIT= value; null when absent.</summary>
        public string Revit => Value("/REVIT=");

        /// <summary>The /AUTOCAD= value; null when absent.</summary>
        public string AutoCad => Value("/AUTOCAD=");

        public string WorkerInstallDir => Value(WorkerSwitch);

        /// <summary>
        /// The whole token must match, ignoring case. "/ALLUSERS=1" does not count as /ALLUSERS.
        /// </summary>
        public bool Has(string option)
        {
            foreach (var token in Tokens)
            {
                if (string.Equals(token, option, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The text after <paramref name="prefix"/> in the first token with
        /// that prefix, or null.</summary>
        public string Value(string prefix)
        {
            // The first matching token wins, so "/LOG=a /LOG=b" gives "a". A bare "/LOG=" gives an
            // empty string, not null.
            foreach (var token in Tokens)
            {
                if (token.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return token.Substring(prefix.Length);
                }
            }

            return null;
        }

        /// <summary>
        /// The tail without /uninstall, the worker switch and "_?=" tokens,
        /// re-quoted so the engine's own tokenizer recovers the exact words.
        /// </summary>
        public string EngineArgumentsWithoutOwnSwitches()
        {
            var kept = new List<string>();
            foreach (var token in Tokens)
            {
                if (string.Equals(token, "/uninstall", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (token.StartsWith(WorkerSwitch, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Unlike the two switches above, "_?=" is matched with case.
                if (token.StartsWith("_?=", System.StringComparison.Ordinal))
                {
                    continue;
                }

                // Tokens hold unquoted words, so each kept one is quoted again. Joining them raw
                // would split a value such as "C:\My Files" into two words.
                kept.Add(QuoteArgument(token));
            }

            return string.Join(" ", kept);
        }

        public static SetupArguments FromCommandLine(string commandLine)
        {
            return FromTail(TailOf(commandLine));
        }

        public static SetupArguments FromTail(string tail)
        {
            // A null tail is treated as empty, which gives no tokens.
            return new SetupArguments(tail ?? string.Empty, Split(tail ?? string.Empty));
        }

        /// <summary>
        /// Everything after the program name (argv[0]) and the blanks that follow it.
        /// </summary>
        public static string TailOf(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine))
            {
                return string.Empty;
            }

            int index;
            // A quoted program name ends at the next quote, with no backslash escaping. If that
            // quote is missing, the whole line is the program name and the tail is empty.
            if (commandLine[0] == '"')
            {
                index = commandLine.IndexOf('"', 1);
                index = index < 0 ? commandLine.Length : index + 1;
            }
            else
            {
                index = 0;
                while (index < commandLine.Length && commandLine[index] != ' ' && commandLine[index] != '\t')
                {
                    index++;
                }
            }

            // Blanks after the program name are skipped, so Tail starts at the first argument.
            while (index < commandLine.Length && (commandLine[index] == ' ' || commandLine[index] == '\t'))
            {
                index++;
            }

            return commandLine.Substring(index);
        }

        /// <summary>
        /// CRT argv rules: 2N backslashes followed by a quote give N and the quote toggles
        /// quoting; 2N+1 give N plus a literal quote; other backslashes stay as written.
        /// A doubled quote inside quotes is a literal quote.
        /// </summary>
        public static List<string> Split(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var inQuotes = false;
            var started = false;

            var index = 0;
            while (index < text.Length)
            {
                char c = text[index];
                // A run of backslashes counts only when a quote follows. \\\" gives \ plus a
                // literal quote, \\" gives \ and toggles quoting, and a\\b stays a\\b.
                if (c == '\\')
                {
                    var start = index;
                    while (index < text.Length && text[index] == '\\')
                    {
                        index++;
                    }

                    var count = index - start;
                    if (index < text.Length && text[index] == '"')
                    {
                        current.Append('\\', count / 2);
                        // With an odd count, the quote is taken here as a literal. With an even
                        // count, it is left for the next pass to toggle quoting.
                        if (count % 2 == 1)
                        {
                            current.Append('"');
                            index++;
                        }
                    }
                    else
                    {
                        current.Append('\\', count);
                    }

                    started = true;
                }
                else if (c == '"')
                {
                    // Inside quotes, "" gives one literal quote and quoting stays on.
                    if (inQuotes && index + 1 < text.Length && text[index + 1] == '"')
                    {
                        current.Append('"');
                        index += 2;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                        // Setting started here lets a bare "" produce an empty token rather than
                        // nothing.
                        started = true;
                        index++;
                    }
                }
                else if ((c == ' ' || c == '\t') && !inQuotes)
                {
                    // A run of blanks ends at most one token, so it never adds empty tokens.
                    if (started)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                        started = false;
                    }

                    index++;
                }
                else
                {
                    current.Append(c);
                    started = true;
                    index++;
                }
            }

            if (started)
            {
                tokens.Add(current.ToString());
            }

            return tokens;
        }

        public static string QuoteOption(string name, string value)
        {
            return name + Quote(value);
        }

        /// <summary>
        /// Quotes only the value of a "/Name=value" token, so the name stays bare;
        /// any other token is quoted whole.
        /// </summary>
        public static string QuoteArgument(string arg)
        {
            // For example, /LOG=C:\My Logs\a.txt becomes /LOG="C:\My Logs\a.txt". A token not
            // starting with '/' is quoted whole, equals sign included.
            var equals = arg.IndexOf('=');
            if (arg.Length > 1 && arg[0] == '/' && equals > 0)
            {
                return QuoteOption(arg.Substring(0, equals + 1), arg.Substring(equals + 1));
            }

            return Quote(arg);
        }

        public static string Quote(string arg)
        {
            // An empty argument is written as "" so that it still counts as a token.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }

            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // The N backslashes before a quote are doubled, plus one to escape it. So a\"b
                    // becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }

                backslashes = 0;
            }

            // Trailing backslashes are doubled so that they do not escape the closing quote. So
            // C:\dir\ becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
