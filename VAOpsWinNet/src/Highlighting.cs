/*
 * Highlights the controls of a page whose text contains a filter string, and undoes it later.
 * ApplyFilterText first restores any earlier marking of the page. It then walks the logical tree
 * through FindMatches and paints each match's background with one shared gold brush, recording the
 * local value it replaced; ClearFilter puts those values back. Markings are kept per page, so
 * pages are marked and cleared independently.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VAOpsWinNet
{
    /// <summary>
    /// Marks the controls of a page whose text matches the search filter.
    /// </summary>
    public static class Highlighting
    {
        private static readonly Brush _highlightBrush = CreateHighlightBrush();
        // per page: each marked element, its background property and that property's local value before marking
        // (weak, so a closed dialog's pages are not kept alive)
        private static readonly ConditionalWeakTable<PageControl, List<Tuple<DependencyObject, DependencyProperty, object>>> _marked =
            new ConditionalWeakTable<PageControl, List<Tuple<DependencyObject, DependencyProperty, object>>>();

        private static Brush CreateHighlightBrush()
        {
            // Alpha 0x80 gives half opacity. Freezing makes the brush unchangeable, so one
            // instance can be shared by every marked element.
            var brush = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xD7, 0x00));
            brush.Freeze();
            return brush;
        }

        public static void ApplyFilterText(PageControl page, string text)
        {
            ClearFilter(page);
            var marked = new List<Tuple<DependencyObject, DependencyProperty, object>>();
            foreach (var element in FindMatches(page, text))
            {
                // Matches that are neither a Control nor a TextBlock have no background handled
                // here, so they are skipped.
                var property = element is Control ? Control.BackgroundProperty
                    : element is TextBlock ? TextBlock.BackgroundProperty : null;
                if (property == null)
                    continue;

                // ReadLocalValue gives UnsetValue when no local value was set. Restoring then
                // clears the property, letting styles show through again, instead of pinning the
                // value that was showing.
                marked.Add(Tuple.Create((DependencyObject)element, property, element.ReadLocalValue(property)));
                element.SetValue(property, _highlightBrush);
            }
            // ClearFilter at the top removed any earlier entry, so Add cannot meet an existing
            // key; a page with no matches gets no entry at all.
            if (marked.Count > 0)
                _marked.Add(page, marked);
        }

        public static void ClearFilter(PageControl page)
        {
            if (!_marked.TryGetValue(page, out var marked))
                return;

            _marked.Remove(page);
            foreach (var m in marked)
            {
                if (m.Item3 == DependencyProperty.UnsetValue)
                    m.Item1.ClearValue(m.Item2);
                else
                    m.Item1.SetValue(m.Item2, m.Item3);
            }
        }

        /// <summary>
        /// Logical descendants of root whose own text contains text (case-insensitive); none for an
        /// empty text.
        /// </summary>
        public static IEnumerable<FrameworkElement> FindMatches(DependencyObject root, string text)
        {
            if (root == null || string.IsNullOrEmpty(text))
                yield break;

            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                if (!(child is DependencyObject d))
                    continue;

                // A match is yielded before its descendants, and descendants are searched even
                // when the parent matched, so a parent and its matching children can all be
                // marked.
                if (d is FrameworkElement fe && GetText(fe) is string s && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    yield return fe;
                foreach (var match in FindMatches(d, text))
                    yield return match;
            }
        }

        private static string GetText(FrameworkElement element)
        {
            switch (element)
            {
                case TextBlock tb: return tb.Text;
                // HeaderedContentControl is tested before ContentControl because it derives from
                // it, and only its header text counts. Only string content counts; an element held
                // as content is reached by the tree walk instead.
                case HeaderedContentControl hcc: return hcc.Header as string;
                case ContentControl cc: return cc.Content as string;
                default: return null;
            }
        }
    }
}
