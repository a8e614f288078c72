namespace MapViewer
{
	/// <summary>
	/// Замена MessageBox.Show, задаваемая приложением; true - Да/OK
	/// </summary>
	public delegate bool MessageBoxHookDelegate(string text, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage image, bool topMost);
}
