/*
 * Binds QuickEditorViewModel as the quick editor's DataContext. Besides the bound commands, the
 * code-behind drags the window by its header, closes it on Escape or the close button, and runs the
 * icon slot editor: a right-click on a slot opens the replacement panel for that slot, and a typed
 * or recommended icon replaces it through ReplaceIconSlotAsync; ResetDefaultIconsAsync restores
 * the four default icons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopSmartCalendar.ViewModels;

namespace DesktopSmartCalendar.Views;

public partial class QuickEditorWindow : Window
{
    private QuickEditorViewModel ViewModel => (QuickEditorViewModel)DataContext;

    public QuickEditorWindow(QuickEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => TitleBox.Focus();
    }

    private void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed && e.ClickCount == 1)
        {
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Opens the replacement panel for the right-clicked slot, with its current icon in the input.
    /// </summary>
    private void IconSlot_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: QuickEditorIconSlotViewModel slot })
        {
            e.Handled = true;
            ViewModel.EditingIconSlotIndex = slot.Index;
            ViewModel.CustomIconInput = slot.Icon;
            IconEditorPanel.Visibility = Visibility.Visible;
        }
    }

    private async void ApplyCustomIconButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ReplaceIconSlotAsync(ViewModel.EditingIconSlotIndex, ViewModel.CustomIconInput);
        CloseIconEditor();
    }

    private async void RecommendedIconButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: string icon })
        {
            await ViewModel.ReplaceIconSlotAsync(ViewModel.EditingIconSlotIndex, icon);
            CloseIconEditor();
        }
    }

    private async void ResetIconsButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ResetDefaultIconsAsync();
        CloseIconEditor();
    }

    private void CloseIconEditorButton_Click(object sender, RoutedEventArgs e)
    {
        CloseIconEditor();
    }

    private void CloseIconEditor()
    {
        ViewModel.EditingIconSlotIndex = -1;
        ViewModel.CustomIconInput = string.Empty;
        IconEditorPanel.Visibility = Visibility.Collapsed;
    }
}
