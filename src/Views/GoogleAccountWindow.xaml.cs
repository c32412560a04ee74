/*
 * Binds GoogleAccountViewModel as the dialog's DataContext and initializes it once loaded. It also
 * lets the header drag the window and closes on Escape or the close button.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DesktopSmartCalendar.ViewModels;

namespace DesktopSmartCalendar.Views;

public partial class GoogleAccountWindow : Window
{
	private GoogleAccountViewModel ViewModel => (GoogleAccountViewModel)base.DataContext;

	public GoogleAccountWindow(GoogleAccountViewModel viewModel)
	{
		InitializeComponent();
		base.DataContext = viewModel;
		base.Loaded += async delegate
		{
			await viewModel.InitializeAsync();
		};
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
			// Both exit paths ask the view model to cancel sign-in before the window closes.
			ViewModel.CancelSignIn();
			Close();
		}
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		ViewModel.CancelSignIn();
		Close();
	}
}
