using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace spplus;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();

		// Called directly after InitializeComponent so the controls exist; null sender and args
		// because no event fired.
		RecalculateAll(null, null);
	}

	#region UselessMethods

		#region Investigate

		private void OnSelectEvaluationsClicked(object? sender, RoutedEventArgs e) => VM.ImportEvaluations();
		private void OnInputCoursesClicked(object? sender, RoutedEventArgs e) => VM.ImportCourses();
		private void OnSelectStudentTransferClicked(object? sender, RoutedEventArgs e) => VM.ImportStudentsData();
		
		#endregion

		#region Actions

		private void OnCreateStudentsClicked(object? sender, RoutedEventArgs e) => VM.ApplyCourses();
	
		#endregion
	#endregion

	private WindowNotificationManager? manager;
}
