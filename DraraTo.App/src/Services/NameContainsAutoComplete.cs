using DraraTo.Core.Recovery;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
// Windows.System has a DispatcherQueueTimer too; the timers here come from the WinUI dispatcher.
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace DraraTo.App.Services;

/// <summary>
/// Suggestions for the ⊇ (name contains) box under the file list. While the user types,
/// matching names are looked up after a short pause and offered in a list; choosing one
/// replaces the box content with it. The filter value is always just what is in the box.
/// </summary>
internal static class NameContainsAutoComplete
{
    /// <param name="foundNames">Tokens already in the result list (recovered file and folder names).</param>
    public static void Attach(AutoSuggestBox box, Func<IEnumerable<string>>? foundNames = null, Action? changed = null)
    {
        DispatcherQueueTimer timer = box.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(180);
        timer.IsRepeating = false;
        // One-shot timer debounces typing: each keystroke restarts the 180 ms wait, so a lookup
        // runs only after a pause.
        timer.Tick += (_, _) => Refresh();

        box.TextChanged += (_, args) =>
        {
            // changed runs for every text change, including programmatic ones from choosing a
            // suggestion.
            changed?.Invoke();
            timer.Stop();
            // Only re-query while the user is actually editing.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) timer.Start();
            else box.IsSuggestionListOpen = false;
        };
        // Focusing reopens suggestions for the current text without waiting for the timer.
        box.GotFocus += (_, _) => { if (!box.IsSuggestionListOpen) Refresh(); };
        box.LostFocus += (_, _) => timer.Stop();
        box.Unloaded += (_, _) => timer.Stop();

        // Accepting replaces the whole box content with the chosen token.
        box.UpdateTextOnSelect = false;

        box.SuggestionChosen += (_, args) =>
        {
            // Items are plain strings from Find; anything else is ignored.
            if (args.SelectedItem is not string word) return;
            timer.Stop();
            box.Text = word;
            box.IsSuggestionListOpen = false;
        };

        box.QuerySubmitted += (_, args) =>
        {
            timer.Stop();
            if (args.ChosenSuggestion is string word) box.Text = word;
            box.IsSuggestionListOpen = false;
        };

        box.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Escape)
            {
                timer.Stop();
                box.IsSuggestionListOpen = false;
            }
        };

        void Refresh()
        {
            // The timer can fire after the box is unloaded or disabled; no list is shown then.
            if (!box.IsLoaded || !box.IsEnabled) return;
            IReadOnlyList<string> suggestions =
                NameFilterSuggestions.Find(box.Text, foundNames?.Invoke());
            box.ItemsSource = suggestions;
            box.IsSuggestionListOpen = suggestions.Count > 0;
        }
    }

    /// <summary>
    /// Inline variant for the ⊇ (name contains) box under the file list. Suggestions are shown
    /// as chips in <paramref name="list"/>. Clicking a chip types the full word into the box,
    /// raises <paramref name="changed"/> and hides the chip list immediately via
    /// <see cref="SetSuggestionOpen"/>. <paramref name="caption"/> renders the name for the chip
    /// only; the inserted word is always the raw suggestion.
    /// </summary>
    public static void AttachInline(
        TextBox box,
        StackPanel list,
        Action? changed = null,
        Func<string, string>? caption = null)
    {
        DispatcherQueueTimer timer = box.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(180);
        timer.IsRepeating = false;
        // Set just before the chip writes box.Text, so the resulting TextChanged skips the
        // debounce and does not reopen the list the click just closed.
        bool suppress = false;

        void Populate(IReadOnlyList<string> suggestions)
        {
            // Old chips and their handlers are dropped each refresh, so the list holds only the
            // latest suggestions.
            list.Children.Clear();
            foreach (string suggestion in suggestions)
            {
                string chipCaption = caption?.Invoke(suggestion) ?? suggestion;
                Button chip = new()
                {
                    Content = chipCaption,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    // Chip: flat, transparent background without a border.
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(10, 6, 10, 6),
                    FontSize = 13
                };
                chip.Click += (_, _) =>
                {
                    suppress = true;
                    // Setting Text raises TextChanged, which calls changed once; the explicit call
                    // below raises it a second time for the same click.
                    box.Text = suggestion;
                    // Puts the caret after the inserted word.
                    box.SelectionStart = box.Text.Length;
                    // Instant removal on click, before focus moves or changed re-runs list layout —
                    // the next auto search must not leave this chip behind.
                    SetSuggestionOpen(list, false);
                    changed?.Invoke();
                };
                list.Children.Add(chip);
            }
            // An empty result hides the list and its card rather than showing an empty frame.
            SetSuggestionOpen(list, suggestions.Count > 0);
        }

        void RefreshSuggestions()
        {
            if (!box.IsLoaded) return;
            // The inline variant does not pass found names, so only the suggestion source's own
            // matches appear.
            Populate(NameFilterSuggestions.Find(box.Text, null));
        }

        timer.Tick += (_, _) => RefreshSuggestions();

        box.TextChanged += (_, _) =>
        {
            changed?.Invoke();
            // The flag is cleared on the first change after a chip click, so later typing
            // debounces again.
            if (suppress) { suppress = false; return; }
            timer.Stop();
            timer.Start();
        };
        box.GotFocus += (_, _) =>
        {
            if (list.Visibility != Visibility.Visible) RefreshSuggestions();
        };
        box.LostFocus += (_, _) => timer.Stop();
        box.Unloaded += (_, _) => timer.Stop();

        box.KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Escape) return;
            timer.Stop();
            SetSuggestionOpen(list, false);
            // Marked handled so Escape stops at the box once the chip list closes.
            args.Handled = true;
        };
    }

    /// <summary>
    /// Shows or hides the inline chip list and the card it lives in. The card's own
    /// border is collapsed too, so nothing is left behind as an empty frame.
    /// </summary>
    private static void SetSuggestionOpen(StackPanel list, bool open)
    {
        Visibility vis = open ? Visibility.Visible : Visibility.Collapsed;
        list.Visibility = vis;
        if (list.Parent is FrameworkElement parent)
        {
            // The list may sit directly in a Border or one level deeper; any other layout leaves
            // only the list itself hidden.
            if (parent is Border directBorder)
            {
                directBorder.Visibility = vis;
            }
            else if (parent.Parent is Border card)
            {
                card.Visibility = vis;
            }
        }
    }
}
