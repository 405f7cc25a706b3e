/*
 * Converts a small Markdown subset into this TextBlock's inlines. Every new Markdown value
 * triggers Render, which clears the inlines and walks the text line by line, handling fences,
 * bullets, headings and numbered items. The rest of each line goes to AddInline, which splits it
 * into plain, bold and code runs. Line breaks between lines keep the source's line layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SesliAsistan.Client.Controls;

/// <summary>
/// Yapay zekanın çıktısındaki basit Markdown'ı (**kalın**, `kod`, - liste, # başlık)
/// gerçek biçimlendirmeye çevirir. Satır içi ve satıra bağlı biçim yakalar.
/// </summary>
public sealed class RichText : TextBlock
{
    /// <summary>
    /// The change callback is the only path into Render, so each new value rebuilds everything; a
    /// null value renders as empty.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(RichText),
            new PropertyMetadata(string.Empty, (d, e) => ((RichText)d).Render((string?)e.NewValue ?? string.Empty)));

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    private void Render(string text)
    {
        Inlines.Clear();
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var inFence = false;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // A line starting with three backticks, after leading spaces, only toggles fence mode
            // and is never shown; an unclosed fence leaves all later lines in code font.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                inFence = !inFence;
                continue;
            }

            if (inFence)
            {
                // Fenced lines skip Markdown parsing and keep their indentation; each adds its own
                // break and continues past the shared break at the loop's end.
                Inlines.Add(new Run(line) { FontFamily = CodeFont });
                Inlines.Add(new LineBreak());
                continue;
            }

            var trimmed = line.TrimStart();
            var indent = line.Length - trimmed.Length;

            // Leading spaces are kept before the bullet, so nested items stay indented.
            if (trimmed.StartsWith("- ", StringComparison.Ordinal) ||
                trimmed.StartsWith("* ", StringComparison.Ordinal))
            {
                Inlines.Add(new Run(new string(' ', indent) + "•  "));
                AddInline(trimmed[2..]);
            }
            else if (trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                // Any number of leading hashes is removed and the whole heading is bold, without
                // inline parsing.
                var heading = trimmed.TrimStart('#').Trim();
                Inlines.Add(new Bold(new Run(heading)));
            }
            else if (IsNumbered(trimmed, out var rest, out var number))
            {
                Inlines.Add(new Run($"{number}.  "));
                AddInline(rest);
            }
            else
            {
                AddInline(line);
            }

            if (i < lines.Length - 1)
                Inlines.Add(new LineBreak());
        }
    }

    /// <summary>
    /// Finds whichever comes first, the next "**" or the next backtick, emits plain text up to it,
    /// then the marked span. For "a **b** `c`" this gives "a ", bold "b", " " and code "c".
    /// </summary>
    private void AddInline(string text)
    {
        var index = 0;
        while (index < text.Length)
        {
            var bold = text.IndexOf("**", index, StringComparison.Ordinal);
            var code = text.IndexOf('`', index);

            int next;
            if (bold == -1 && code == -1) next = -1;
            else if (code == -1) next = bold;
            else if (bold == -1) next = code;
            else next = Math.Min(bold, code);

            if (next < 0)
            {
                Inlines.Add(new Run(text[index..]));
                return;
            }

            if (next > index)
                Inlines.Add(new Run(text[index..next]));

            if (next == bold)
            {
                var end = text.IndexOf("**", next + 2, StringComparison.Ordinal);
                // Without a closing marker, the rest of the text is added as plain text, markers
                // included, and scanning stops.
                if (end < 0) { Inlines.Add(new Run(text[next..])); return; }
                Inlines.Add(new Bold(new Run(text[(next + 2)..end])));
                index = end + 2;
            }
            else
            {
                var end = text.IndexOf('`', next + 1);
                if (end < 0) { Inlines.Add(new Run(text[next..])); return; }
                Inlines.Add(new Run(text[(next + 1)..end]) { FontFamily = CodeFont });
                index = end + 1;
            }
        }
    }

    /// <summary>
    /// Accepts one to three digits, then a dot and a space. "12. Item" gives dot 2, number 12 and
    /// rest "Item"; "1234. x" and "v1.2" are rejected.
    /// </summary>
    private static bool IsNumbered(string line, out string rest, out int number)
    {
        rest = line;
        number = 0;
        var dot = line.IndexOf('.');
        if (dot <= 0 || dot > 3 || dot + 1 >= line.Length || line[dot + 1] != ' ')
            return false;
        if (!int.TryParse(line[..dot], out number))
            return false;
        rest = line[(dot + 2)..];
        return true;
    }

    private static readonly FontFamily CodeFont = new("Consolas, Courier New");
}
