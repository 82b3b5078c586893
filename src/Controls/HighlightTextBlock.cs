using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FolderRegistryScanner.Controls;

/// <summary>
/// A TextBlock that renders <see cref="TextValue"/> as Runs,
/// wrapping every case-insensitive match of <see cref="SearchTerm"/>
/// in a styled Run (a separate brush resource marks the current hit).
/// </summary>
public class HighlightTextBlock : TextBlock
{
    public static readonly DependencyProperty TextValueProperty =
        DependencyProperty.Register(nameof(TextValue), typeof(string), typeof(HighlightTextBlock),
            new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty SearchTermProperty =
        DependencyProperty.Register(nameof(SearchTerm), typeof(string), typeof(HighlightTextBlock),
            new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty IsCurrentMatchProperty =
        DependencyProperty.Register(nameof(IsCurrentMatch), typeof(bool), typeof(HighlightTextBlock),
            new PropertyMetadata(false, OnChanged));

    public string TextValue
    {
        get => (string)GetValue(TextValueProperty);
        set => SetValue(TextValueProperty, value);
    }

    public string SearchTerm
    {
        get => (string)GetValue(SearchTermProperty);
        set => SetValue(SearchTermProperty, value);
    }

    public bool IsCurrentMatch
    {
        get => (bool)GetValue(IsCurrentMatchProperty);
        set => SetValue(IsCurrentMatchProperty, value);
    }

    // ── Rendering ─────────────────────────────────────────────────────────────

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as HighlightTextBlock)?.Render();

    private void Render()
    {
        // Clearing first matters because every property change rebuilds the runs from scratch.
        Inlines.Clear();
        string full = TextValue ?? string.Empty;
        // Trimming means a term of only spaces shows plain text instead of highlighting
        // whitespace.
        string term = SearchTerm?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(term))
        {
            Inlines.Add(new Run(full));
            return;
        }

        // Use theme brush resources so colours switch with the theme.
        string bgKey = IsCurrentMatch ? "SearchActiveHitBrush" : "SearchHitBrush";

        // Matches never overlap; for "aaaa" with term "aa" the hits are at 0 and 2.
        int idx = 0;
        while (idx < full.Length)
        {
            // OrdinalIgnoreCase keeps the match length equal to term.Length, so slicing the hit
            // stays within the matched text.
            int pos = full.IndexOf(term, idx, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) { Inlines.Add(new Run(full[idx..])); break; }
            if (pos > idx) Inlines.Add(new Run(full[idx..pos]));

            var hit = new Run(full[pos..(pos + term.Length)])
            {
                FontWeight = FontWeights.SemiBold,
            };
            // A resource reference rather than a fixed brush lets an already rendered hit recolour
            // when the theme changes.
            hit.SetResourceReference(TextElement.BackgroundProperty, bgKey);
            hit.SetResourceReference(TextElement.ForegroundProperty, "SearchHitTextBrush");
            Inlines.Add(hit);

            idx = pos + term.Length;
        }
    }
}
