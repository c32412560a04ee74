/*
 * Connects the AI skin dialog's WPF input events to AiSkinGeneratorViewModel, and keeps only UI
 * work here: file pickers, focus, Ctrl+V handling, dragging and closing. Images for the full
 * background and for the top and bottom decoration slots come from either a file dialog or the
 * clipboard. They are passed to the view model as a file path or as a paste request. The API key
 * is copied from the PasswordBox into the view model on every change and again just before saving.
 * The view model is initialized asynchronously once the window has loaded.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.ViewModels;
using Microsoft.Win32;

namespace DesktopSmartCalendar.Views;

public partial class AiSkinGeneratorWindow : Window
{
	/// <summary>
	/// Casts DataContext on every access, so it relies on DataContext staying the view model
	/// assigned in the constructor.
	/// </summary>
	private AiSkinGeneratorViewModel ViewModel => (AiSkinGeneratorViewModel)base.DataContext;

	public AiSkinGeneratorWindow(AiSkinGeneratorViewModel viewModel)
	{
		InitializeComponent();
		base.DataContext = viewModel;
		// Initialization runs after the window's elements have loaded rather than inside the
		// constructor.
		base.Loaded += async delegate
		{
			await viewModel.InitializeAsync();
		};
	}

	private void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Only single clicks start a drag. DragMove throws InvalidOperationException if the left
		// button is already released, and that exception is swallowed so a quick click simply does
		// nothing.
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

	private void ConceptPromptTextBox_LostFocus(object sender, RoutedEventArgs e)
	{
		ViewModel.NormalizeConceptOnLostFocus();
	}

	/// <summary>
	/// PasswordBox.Password cannot be data-bound, so the text is copied into the view model by
	/// hand.
	/// </summary>
	private void ApiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
	{
		ViewModel.ApiKeyInput = ApiKeyPasswordBox.Password;
	}

	private async void SaveApiKeyButton_Click(object sender, RoutedEventArgs e)
	{
		// The text is copied again right before saving, so the save always sees the box's current
		// contents.
		ViewModel.ApiKeyInput = ApiKeyPasswordBox.Password;
		await ViewModel.SaveApiKeyAsync();
		// The box is cleared only when a key is now stored and no error was reported, so a failed
		// save keeps the typed text for correction.
		if (ViewModel.HasSavedApiKey && string.IsNullOrEmpty(ViewModel.ErrorMessage))
		{
			ApiKeyPasswordBox.Clear();
		}
	}

	private void BrowseBackgroundImageButton_Click(object sender, RoutedEventArgs e)
	{
		OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.Title = "메인 달력 전체 배경 이미지 선택 (4:3 · 16:9 권장)";
		openFileDialog.Filter = "이미지 파일 (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp";
		openFileDialog.CheckFileExists = true;
		// ShowDialog returns bool?, and only an explicit true (a file was chosen) imports;
		// cancelling does nothing.
		if (openFileDialog.ShowDialog(this) == true)
		{
			ViewModel.ImportAndAssignFullBackgroundImage(openFileDialog.FileName);
		}
	}

	private void FullBackgroundImageSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Clicking the slot gives it keyboard focus, so its PreviewKeyDown can receive Ctrl+V.
		FullBackgroundImageSlot.Focus();
	}

	private void FullBackgroundImageSlot_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// The bitwise test passes whenever Ctrl is held, even with other modifiers, so
		// Ctrl+Shift+V also pastes; Handled stops the key from going on to other controls.
		if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
		{
			e.Handled = true;
			ViewModel.TryPasteBackgroundImageFromSystemClipboard();
		}
	}

	private void BrowseTopImageButton_Click(object sender, RoutedEventArgs e)
	{
		BrowseAndAssignImage(isTop: true);
	}

	private void BrowseBottomImageButton_Click(object sender, RoutedEventArgs e)
	{
		BrowseAndAssignImage(isTop: false);
	}

	private void TopImageSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		TopImageSlot.Focus();
	}

	private void BottomImageSlot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		BottomImageSlot.Focus();
	}

	private void TopImageSlot_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
		{
			e.Handled = true;
			ViewModel.TryPasteImageFromSystemClipboard(isTop: true);
		}
	}

	private void BottomImageSlot_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
		{
			e.Handled = true;
			ViewModel.TryPasteImageFromSystemClipboard(isTop: false);
		}
	}

	/// <summary>
	/// Shared by the top and bottom browse buttons: isTop selects both the dialog title and the
	/// slot the view model fills.
	/// </summary>
	private void BrowseAndAssignImage(bool isTop)
	{
		OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.Title = (isTop ? "메인 달력 상단 장식 이미지 선택" : "메인 달력 하단 장식 이미지 선택");
		openFileDialog.Filter = "이미지 파일 (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp";
		openFileDialog.CheckFileExists = true;
		if (openFileDialog.ShowDialog(this) == true)
		{
			ViewModel.ImportAndAssignImage(openFileDialog.FileName, isTop);
		}
	}

	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Handled in the tunnelling preview event, so Escape closes the window before any focused
		// child can handle the key.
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
}
