using System.Windows;
using DesktopSmartCalendar.ViewModels;

namespace DesktopSmartCalendar.Views;

// PLACEHOLDER: to be replaced by the real implementation.
public partial class QuickEditorWindow : Window
{
    public QuickEditorWindow(QuickEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
