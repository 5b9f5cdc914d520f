// Bowerbird — TypeOut: splitting text for the keyboard's typer.
//
// Text is cut into typing steps: runs of plain characters, and a key press of its own for
// each Return and Tab. Text over the limit comes back as null. Kept to one grapheme per
// step so an emoji is never split mid-stream.

using System.Globalization;
using System.Text;

namespace Bowerbird.Core;

public static class TypeOut
{
    /// <summary>
    /// Counted in text elements (graphemes), not UTF-16 chars, so an emoji built from several code
    /// units counts once toward this limit.
    /// </summary>
    public const int MaxCharacters = 2000;

    /// <summary>
    /// Longest run of plain characters sent as one step; Return and Tab get their own key press.
    /// </summary>
    private const int RunLength = 16;

    /// <summary>
    /// The text as typing steps, or null when it is empty or too long to type.
    /// </summary>
    public static IReadOnlyList<Step>? Steps(string text)
    {
        // Empty text and text of more than 2000 graphemes both give null; exactly 2000 is still
        // accepted.
        if (text.Length == 0 || new StringInfo(text).LengthInTextElements > MaxCharacters)
        {
            return null;
        }

        var steps = new List<Step>();
        var run = new StringBuilder();
        // Ends the current run as one Text step and empties the builder; an empty run adds
        // nothing, so back-to-back Returns produce no empty Text steps between them.
        void Flush()
        {
            if (run.Length > 0)
            {
                steps.Add(new Step(StepKind.Text, run.ToString()));
            }
            run.Clear();
        }

        // CRLF is collapsed first so it yields a single Return; replacing lone '\r' first would
        // turn every CRLF into two Returns.
        var elements = StringInfo.GetTextElementEnumerator(text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'));
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            if (element == "\n")
            {
                Flush();
                steps.Add(new Step(StepKind.Return));
            }
            else if (element == "\t")
            {
                Flush();
                steps.Add(new Step(StepKind.Tab));
            }
            else
            {
                // The limit is checked in UTF-16 chars but graphemes are appended whole, so 20
                // 'a's give runs of 16 and 4, and one grapheme longer than 16 chars still forms a
                // single oversized step.
                if (run.Length + element.Length > RunLength)
                {
                    Flush();
                }
                run.Append(element);
            }
        }
        Flush();
        return steps;
    }

    public readonly record struct Step(StepKind Kind, string Text = "");

    public enum StepKind
    {
        /// <summary>Plain characters.</summary>
        Text,

        /// <summary>A Return key press.</summary>
        Return,

        /// <summary>A Tab key press — next box.</summary>
        Tab,
    }
}
