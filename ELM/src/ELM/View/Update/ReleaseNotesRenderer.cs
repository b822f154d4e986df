/*
 * Turns one version history entry into a sequence of WPF elements appended to a panel's children,
 * so the panel's layout decides how they stack. Append checks the entry, optionally adds a header
 * card, then adds the summary, a top image and up to three sections; AppendSection adds a heading
 * and bullet lines per item. Text goes through ReleaseNotesText.Sanitize and every picture through
 * ReleaseNoteImage.TryCreate, which returns null for a rejected or failed URL so the note renders
 * without it. Calling Append repeatedly on one panel stacks entries, and the header puts a
 * separator rule between them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ELM.Model.Diagnostics;
using ELM.Model.Update;

namespace ELM.View.Update
{
    /// <summary>
    /// Renders the release notes of a <see cref="VersionHistoryEntry"/> into a WPF panel as a
    /// stack of typed sections.
    /// </summary>
    public static class ReleaseNotesRenderer
    {
        /// <summary>
        /// Appends <paramref name="entry"/>'s notes to <paramref name="panel"/>: an optional header
        /// (separator rule, bold version title, channel badge and date), the summary, an optional
        /// image, then each present section in a fixed order (Features, Improvements, Fixes).
        /// No-ops when the entry has no renderable notes.
        /// </summary>
        public static void Append(Panel panel, VersionHistoryEntry entry, bool showVersionHeader)
        {
            if (entry == null)
            {
                return;
            }

            var rn = entry.ReleaseNotes;
            // An entry is skipped only when it has no notes object, or when HasContent is false,
            // the summary is blank and HasImage is false all at once.
            if (rn == null || (!rn.HasContent && string.IsNullOrWhiteSpace(rn.Summary) && !rn.HasImage))
            {
                return;
            }

            if (showVersionHeader)
            {
                // Added before anything else from this entry, so the separator check in
                // AppendCardHeader sees only the children left by earlier entries.
                AppendCardHeader(panel, entry);
            }

            // Global overview and image sit under the title: full width visual first, then the sections.
            if (!string.IsNullOrWhiteSpace(rn.Summary))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = ReleaseNotesText.Sanitize(rn.Summary),
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.85,
                    Margin = new System.Windows.Thickness(0, 0, 0, 6)
                });
            }

            // The top picture gets a wider decode (1100) and a taller height cap (320) than per
            // item pictures (760 and 240); a null or rejected URL adds nothing.
            AppendImage(panel, rn.Image, 1100, 320);

            // The order is fixed regardless of the data; a null or empty list adds no heading at
            // all.
            AppendSection(panel, "Features", rn.Features);
            AppendSection(panel, "Improvements", rn.Improvements);
            AppendSection(panel, "Fixes", rn.Fixes);
        }

        private static void AppendSection(Panel panel, string heading, System.Collections.Generic.IReadOnlyList<NoteEntry> items)
        {
            // Only an empty list is caught here; a list holding just null or blank items still
            // gets its heading, with no bullets under it.
            if (items == null || items.Count == 0)
            {
                return;
            }

            // Section heading.
            panel.Children.Add(new TextBlock
            {
                Text = heading,
                FontWeight = FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, 10, 0, 4)
            });

            foreach (var entry in items)
            {
                if (entry == null)
                {
                    continue;
                }

                // Picks the bullet text: the title when present, otherwise the detail lines joined
                // by spaces, otherwise nothing. Example: no title with details "Faster" and "load"
                // gives "• Faster load".
                string primary = entry.HasTitle
                    ? entry.TitleDisplay
                    : (entry.HasDetails ? string.Join(" ", entry.Details) : string.Empty);

                // The bullet is added before sanitizing; Sanitize trims only outer whitespace, so
                // the bullet stays first.
                string primaryText = string.IsNullOrWhiteSpace(primary) ? string.Empty : "• " + primary;
                if (!string.IsNullOrWhiteSpace(primaryText))
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = ReleaseNotesText.Sanitize(primaryText),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new System.Windows.Thickness(8, 1, 0, 1)
                    });
                }

                // Pair-style entries keep their detail lines as sub bullets.
                if (entry.HasTitle && entry.HasDetails)
                {
                    // Only titled entries reach here; untitled ones already had their details
                    // folded into the primary line, so no line is shown twice.
                    foreach (var line in entry.Details)
                    {
                        panel.Children.Add(new TextBlock
                        {
                            Text = "– " + ReleaseNotesText.Sanitize(line),
                            TextWrapping = TextWrapping.Wrap,
                            Opacity = 0.85,
                            Margin = new System.Windows.Thickness(24, 1, 0, 1)
                        });
                    }
                }

                // Optional per item picture, indented with its item.
                AppendImage(panel, entry.Image, 760, 240, 8);
            }
        }

        /// <summary>
        /// Card header: a separator rule when the panel already has content, then the bold
        /// version title, the channel badge and the right-aligned release date.
        /// </summary>
        private static void AppendCardHeader(Panel panel, VersionHistoryEntry entry)
        {
            // The rule is drawn only when the panel already holds elements, so the first card in
            // an empty panel starts without one.
            if (panel.Children.Count > 0)
            {
                panel.Children.Add(new Border
                {
                    Height = 1,
                    Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                    Margin = new System.Windows.Thickness(0, 18, 0, 0)
                });
            }

            // Two auto columns for the title and badge, then a star column that takes the
            // remaining width so the right-aligned date sits at the far edge.
            var header = new Grid { Margin = new System.Windows.Thickness(0, 12, 0, 8) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A null or blank version shows "Unknown release".
            var version = entry.Version ?? string.Empty;
            var title = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(version) ? "Unknown release" : "Version " + version,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            header.Children.Add(title);

            // Null for unrecognised channels, which leaves column 1 empty at zero auto width.
            var badge = TryCreateChannelBadge(entry.Channel);
            if (badge != null)
            {
                Grid.SetColumn(badge, 1);
                header.Children.Add(badge);
            }

            if (!string.IsNullOrWhiteSpace(entry.ReleaseDate))
            {
                var date = new TextBlock
                {
                    Text = entry.ReleaseDate,
                    Opacity = 0.7,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                Grid.SetColumn(date, 2);
                header.Children.Add(date);
            }

            panel.Children.Add(header);
        }

        private static Border TryCreateChannelBadge(string channel)
        {
            // Trimmed and lower-cased so " PR " or "Release" still match; any other value,
            // including null, falls to the default arm with empty text.
            var key = (channel ?? string.Empty).Trim().ToLowerInvariant();
            var (text, color) = key switch
            {
                "pr" => ("PR", Color.FromRgb(0x4F, 0xC3, 0xF7)),
                "release" => ("Release", Color.FromRgb(0xFF, 0xB7, 0x4D)),
                _ => (string.Empty, default(Color))
            };

            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // One brush serves both the outline and the label, so their colours match.
            var brush = new SolidColorBrush(color);
            var badge = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(3),
                BorderThickness = new System.Windows.Thickness(1),
                BorderBrush = brush,
                Padding = new System.Windows.Thickness(6, 1, 6, 1),
                Margin = new System.Windows.Thickness(10, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            badge.Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = brush
            };

            return badge;
        }

        /// <summary>
        /// leftMargin lets per item pictures indent by 8 to line up with their bullets, while the
        /// top picture uses 0.
        /// </summary>
        private static void AppendImage(Panel panel, string url, int maxDecodeWidth, double maxRenderHeight,
            double leftMargin = 0)
        {
            var image = ReleaseNoteImage.TryCreate(url, maxDecodeWidth, maxRenderHeight);
            if (image == null)
            {
                return; // invalid URI, or host not allow-listed: release notes still render.
            }

            // Replaces the margin TryCreate set, keeping the caller's indent with 6 above and 8
            // below.
            image.Margin = new System.Windows.Thickness(leftMargin, 6, 0, 8);
            panel.Children.Add(image);
        }
    }
}
