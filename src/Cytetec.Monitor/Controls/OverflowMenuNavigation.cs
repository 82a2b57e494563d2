/*
 * Attaches keyboard behaviour to a MenuItem through an attached bool property. Setting the
 * property subscribes two handlers, and clearing it unsubscribes them. When the item's own submenu
 * opens, the menu takes keyboard focus. Down without modifiers then cycles focus through the
 * usable child items. Any other key, or a closed submenu, leaves normal menu handling in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cytetec.Monitor.Controls;

/// <summary>
/// Adds keyboard navigation to menu items: opening the submenu focuses the
/// menu, and Down moves to the next enabled, visible command, wrapping around.
/// Other keys keep WPF's normal menu handling.
/// </summary>
public static class OverflowMenuNavigation
{
    /// <summary>
    /// The default is false, and the callback runs only when the value changes, so setting true
    /// twice does not subscribe the handlers twice.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(OverflowMenuNavigation),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject target)
        => (bool)target.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject target, bool value)
        => target.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(
        DependencyObject target,
        DependencyPropertyChangedEventArgs e)
    {
        // Non-MenuItem targets accept the value but get no behaviour.
        if (target is not MenuItem menu)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            menu.SubmenuOpened += OnSubmenuOpened;
            menu.PreviewKeyDown += OnPreviewKeyDown;
        }
        else
        {
            menu.SubmenuOpened -= OnSubmenuOpened;
            menu.PreviewKeyDown -= OnPreviewKeyDown;
        }
    }

    private static void OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        // SubmenuOpened bubbles up from nested submenus. The OriginalSource check stops a nested
        // opening from pulling focus back to this outer item.
        if (sender is MenuItem menu && ReferenceEquals(e.OriginalSource, menu))
        {
            menu.Focus();
        }
    }

    /// <summary>
    /// As a tunnelling preview handler on the parent, this runs before the focused child sees the
    /// key. That lets it replace the default Down movement.
    /// </summary>
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not MenuItem menu || !menu.IsSubmenuOpen ||
            e.Key != Key.Down || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        // OfType drops separators and other non-MenuItem entries. Items that are disabled, hidden
        // or collapsed, or not focusable, are skipped as well.
        MenuItem[] items = [.. menu.Items
            .OfType<MenuItem>()
            .Where(item => item.IsEnabled &&
                           item.Visibility == Visibility.Visible &&
                           item.Focusable)];
        if (items.Length == 0)
        {
            return;
        }

        // FindIndex returns -1 when no item has focus, so the first press goes to index 0. With 3
        // items and the last focused, (2 + 1) % 3 = 0 wraps back to the top.
        int current = Array.FindIndex(items, item => item.IsKeyboardFocusWithin);
        // The event is marked handled only if focus actually moved; otherwise the default handling
        // still runs.
        e.Handled = items[(current + 1) % items.Length].Focus();
    }
}
