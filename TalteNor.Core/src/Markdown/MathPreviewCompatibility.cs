/*
 * Prepares a math snippet for preview. It strips one outer pair of display or inline delimiters
 * and rewrites a fixed set of LaTeX environments into \matrix, \cases and align forms. Only when a
 * Unicode minus sign (U+2212) is present does a last pass turn it into ASCII '-', working on the
 * already rewritten text.
 */
using System.Text;

namespace TalteNor.Core.Markdown;

public static class MathPreviewCompatibility
{
    public static string Normalize(string source)
    {
        var value = source.Trim();
        // At most one delimiter pair is removed, and "$$" is tried before "$", so "$$x$$" becomes
        // "x" and not "$x$". A bare "$$" is too short for the first branch and ends up empty
        // through the single-dollar branch.
        if (value.StartsWith("$$", StringComparison.Ordinal)
            && value.EndsWith("$$", StringComparison.Ordinal)
            && value.Length >= 4)
        {
            value = value[2..^2].Trim();
        }
        else if (value.StartsWith("\\[", StringComparison.Ordinal)
            && value.EndsWith("\\]", StringComparison.Ordinal))
        {
            value = value[2..^2].Trim();
        }
        else if (value.StartsWith('$') && value.EndsWith('$') && value.Length >= 2)
        {
            value = value[1..^1].Trim();
        }

        // The whole "\begin{name}" token, braces included, is matched, so "matrix" never matches
        // inside "bmatrix". For example, "\begin{pmatrix}a&b\end{pmatrix}" becomes
        // "\left(\matrix{a&b}\right)".
        ReadOnlySpan<(string Environment, string Prefix, string Suffix)> environments =
        [
            ("matrix", "\\matrix{", "}"),
            ("bmatrix", "\\left[\\matrix{", "}\\right]"),
            ("pmatrix", "\\left(\\matrix{", "}\\right)"),
            ("vmatrix", "\\left|\\matrix{", "}\\right|"),
            ("cases", "\\cases{", "}"),
            ("aligned", "\\begin{align}", "\\end{align}")
        ];

        foreach (var alias in environments)
        {
            value = value
                .Replace("\\begin{" + alias.Environment + "}", alias.Prefix, StringComparison.Ordinal)
                .Replace("\\end{" + alias.Environment + "}", alias.Suffix, StringComparison.Ordinal);
        }

        return value.Contains('−') ? MathematicalMinus(value) : value;
    }

    /// <summary>
    /// Turns each U+2212 into '-' except in command names, right after a backslash, or inside the
    /// first braced argument of a text-style command, so "\text{a−b}−1" becomes "\text{a−b}-1".
    /// </summary>
    private static string MathematicalMinus(string source)
    {
        var output = new StringBuilder(source.Length);

        for (var index = 0; index < source.Length; index++)
        {
            if (source[index] != '\\')
            {
                output.Append(source[index] == '−' ? '-' : source[index]);
                continue;
            }

            var commandStart = index++;
            if (index == source.Length)
            {
                output.Append('\\');
                break;
            }

            // A backslash before a non-letter, such as "\{", is copied with that character
            // unchanged.
            if (!char.IsAsciiLetter(source[index]))
            {
                output.Append(source.AsSpan(commandStart, 2));
                continue;
            }

            while (index < source.Length && char.IsAsciiLetter(source[index])) index++;
            var command = source.AsSpan(commandStart + 1, index - commandStart - 1);
            var textCommand = command.SequenceEqual("text".AsSpan())
                || command.SequenceEqual("textrm".AsSpan())
                || command.SequenceEqual("textit".AsSpan())
                || command.SequenceEqual("textbf".AsSpan())
                || command.SequenceEqual("texttt".AsSpan())
                || command.SequenceEqual("textsf".AsSpan())
                || command.SequenceEqual("textsl".AsSpan())
                || command.SequenceEqual("textsc".AsSpan())
                || command.SequenceEqual("textup".AsSpan())
                || command.SequenceEqual("textmd".AsSpan())
                || command.SequenceEqual("textnormal".AsSpan())
                || command.SequenceEqual("mbox".AsSpan())
                || command.SequenceEqual("hbox".AsSpan())
                || command.SequenceEqual("operatorname".AsSpan());

            if (textCommand)
            {
                var argumentIndex = index;
                // For the starred form "\operatorname*", the star is skipped before looking for
                // the brace.
                if (command.SequenceEqual("operatorname".AsSpan()) && argumentIndex < source.Length && source[argumentIndex] == '*')
                {
                    argumentIndex++;
                }

                while (argumentIndex < source.Length && char.IsWhiteSpace(source[argumentIndex])) argumentIndex++;
                // With no '{' here, index stays at the end of the command name, so the whitespace
                // after it goes through the normal loop.
                if (argumentIndex < source.Length && source[argumentIndex] == '{')
                {
                    var depth = 1;
                    index = argumentIndex + 1;
                    // A backslash skips the next character, so "\}" does not change depth. An
                    // unclosed group runs to the end and is copied whole.
                    while (index < source.Length && depth > 0)
                    {
                        var current = source[index++];
                        if (current == '\\' && index < source.Length)
                        {
                            index++;
                        }
                        else if (current == '{')
                        {
                            depth++;
                        }
                        else if (current == '}')
                        {
                            depth--;
                        }
                    }
                }
            }

            output.Append(source.AsSpan(commandStart, index - commandStart));
            // Moves back one because the for loop increments index, which already points past the
            // copied span.
            index--;
        }

        return output.ToString();
    }
}
