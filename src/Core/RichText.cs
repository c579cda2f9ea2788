/*
 * Turns lightly marked-up text into styled blocks and runs, and from there into plain text or RTF.
 * Parse splits the text into paragraph and bullet blocks and hands each block's text to Runs,
 * which cuts it into plain, bold and code runs. Plain and ToRtf both start from Parse, so the same
 * marker rules drive both outputs. Plain joins blocks with a blank line and prefixes each bullet
 * with "• ", so "- **a**" becomes "• a".
 */
using System.Drawing;
using System.Text;

namespace SyteNor.Core;

/// <summary>One run of text with a single style.</summary>
public sealed record TextRun(string Text, RunStyle Style);

/// <summary>One styled paragraph: a bullet (- or *) or ordinary flowing text.</summary>
public sealed record TextBlock(bool Bullet, IReadOnlyList<TextRun> Runs);

/// <summary>Converts a small subset of Markdown into styled runs.
/// Bold is **…**, code is `…`, a leading - / * makes a bullet paragraph.
/// Unclosed markers print literally, so ordinary text - and even stray
/// single asterisks - is never swallowed as formatting.</summary>
public static class RichText
{
    /// <summary>
    /// Lines are joined into one paragraph with single spaces until a blank line or a bullet line
    /// ends it. For example, the lines a, b, blank, "- c" give paragraph "a b" and then bullet "c".
    /// </summary>
    public static List<TextBlock> Parse(string text)
    {
        var blocks = new List<TextBlock>();
        // Null, empty or whitespace-only input yields no blocks, so Plain returns an empty string
        // and ToRtf emits only the header and the closing brace.
        if (string.IsNullOrWhiteSpace(text)) return blocks;

        var carry = new StringBuilder();
        void Flush()
        {
            // Skipping an empty buffer means that several blank lines in a row never create empty
            // paragraphs.
            if (carry.Length == 0)
            {
                return;
            }

            blocks.Add(new TextBlock(false, Runs(carry.ToString())));
            carry.Clear();
        }
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                Flush();
                continue;
            }

            var trimmed = line.TrimStart();
            // The marker must be followed by a space, so a line starting with **bold** or -x stays
            // ordinary text. TrimEnd has already turned a lone "- " into "-", which is not a
            // bullet.
            if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
            {
                Flush();
                // Drops the two-character marker and any extra spaces, so "-   x" gives "x".
                blocks.Add(new TextBlock(true, Runs(trimmed[2..].Trim())));
            }
            else
            {
                if (carry.Length > 0)
                {
                    carry.Append(' ');
                }

                carry.Append(line.Trim());
            }
        }

        Flush();
        return blocks;
    }

    /// <summary>
    /// Walks the text once, switching between plain and bold on ** and between plain and code on a
    /// backtick. A marker opens a style only if a matching closer appears later, so "**x" and "2 *
    /// 3" stay literal; inside code asterisks are text, and inside bold backticks are text. For
    /// example, "a **b** `c`" gives Plain "a ", Bold "b", Plain " ", Code "c".
    /// </summary>
    public static List<TextRun> Runs(string text)
    {
        var runs = new List<TextRun>();
        var buf = new StringBuilder();
        var style = RunStyle.Plain;
        void Emit()
        {
            if (buf.Length > 0)
            {
                runs.Add(new TextRun(buf.ToString(), style));
            }

            buf.Clear();
        }
        for (var i = 0; i < text.Length; i++)
        {
            // The search starts at i + 2, so any match lies past zero and the > 0 test simply
            // means found; a closing ** needs no lookahead.
            if (style != RunStyle.Code && i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*'
                && (style == RunStyle.Bold || text.IndexOf("**", i + 2, StringComparison.Ordinal) > 0))
            {
                Emit();
                style = style == RunStyle.Bold ? RunStyle.Plain : RunStyle.Bold;
                i++;
            }
            else if (style != RunStyle.Bold && text[i] == '`' && (style == RunStyle.Code || text.IndexOf('`', i + 1) > 0))
            {
                Emit();
                style = style == RunStyle.Code ? RunStyle.Plain : RunStyle.Code;
            }
            else
            {
                buf.Append(text[i]);
            }
        }

        Emit();
        return runs;
    }

    /// <summary>The text as plain text: markers out, bullets kept.</summary>
    public static string Plain(string text) =>
        string.Join("\n\n", Parse(text).Select(b =>
            (b.Bullet ? "• " : "") + string.Concat(b.Runs.Select(r => r.Text))));

    /// <summary>Renders the text as an RTF document for a RichTextBox.</summary>
    public static string ToRtf(string text, string fontFamily, float sizePt,
        Color fore, Color codeBack, Color codeFore, bool strike = false)
    {
        var blocks = Parse(text);
        // RTF font sizes are in half-points, so 10.5 pt gives 21.
        var half = (int)Math.Round(sizePt * 2);
        var sb = new StringBuilder();
        sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0\nouicompat");
        sb.Append(@"{\fonttbl{\f0\fnil ").Append(Escape(fontFamily)).Append(@";}{\f1\fmodern Consolas;}}");
        // The leading semicolon is colour 0, so fore, codeFore and codeBack become 1, 2 and 3,
        // matching cf1, cf2 and highlight3 below.
        sb.Append(@"{\colortbl ;").Append(Colour(fore)).Append(Colour(codeFore)).Append(Colour(codeBack)).Append('}');
        // When strike is set, \strike is never turned off, so the whole document is struck
        // through.
        sb.Append(@"\viewkind4\uc1\pard\sa0\sl276\slmult1\f0\cf1\fs").Append(half).Append(strike ? @"\strike " : " ");
        for (var b = 0; b < blocks.Count; b++)
        {
            var block = blocks[b];
            var last = b == blocks.Count - 1;
            var next = !last && blocks[b + 1].Bullet;
            // For a bullet, a bullet and then a paragraph, the spacings come out as 60, 180 and 0
            // twips.
            var spaceAfter = last ? 0 : block.Bullet && next ? 60 : 180;  // twips: bullets tight, paragraphs breathe
            // \pard resets formatting for each block. Bullets get a 400-twip left indent with the
            // first line pulled back 280, so wrapped lines align past the bullet.
            sb.Append(block.Bullet ? @"\pard\fi-280\li400" : @"\pard\fi0\li0")
                .Append(@"\sa").Append(spaceAfter).Append(@"\sl276\slmult1 ");
            if (block.Bullet) sb.Append(@"\u8226?\tab ");
            foreach (var run in block.Runs)
            {
                switch (run.Style)
                {
                    case RunStyle.Bold:
                        sb.Append(@"\b ").Append(Escape(run.Text)).Append(@"\b0 ");
                        break;
                    case RunStyle.Code:
                        // The group braces restore the font and colours after the code run.
                        sb.Append(@"{\f1\cf2\highlight3 ").Append(Escape(run.Text)).Append('}');
                        break;
                    default:
                        sb.Append(Escape(run.Text));
                        break;
                }
            }

            // There is no \par after the last block, so the document has no empty trailing
            // paragraph.
            if (!last)
            {
                sb.Append(@"\par ");
            }
        }

        sb.Append('}');
        return sb.ToString();
    }

    private static string Colour(Color c) => $@"\red{c.R}\green{c.G}\blue{c.B};";

    private static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '\\': case '{': case '}':
                    sb.Append('\\').Append(ch);
                    break;
                default:
                    if (ch > 127)
                    {
                        sb.Append(@"\u").Append((short)ch).Append('?');
                    }
                    else
                    {
                        sb.Append(ch);
                    }

                    break;
            }
        }

        return sb.ToString();
    }
}
