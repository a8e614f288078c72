using Common.Logging;

namespace MapViewer
{
	/// <summary>
	/// Отображение и сохранение ошибок
	/// </summary>
	public static class MyErrorHandler
	{
		/// <summary>
		/// Отображает ошибку
		/// </summary>
		/// <param name="text">Текст ошибки</param>
		public static void Show(string text)
		{
            ErrorHandler.ShowError(ErrorType.User, ErrorSource.MapViewer, text, true);
		}

		/// <summary>
		/// Сохраняет ошибку
		/// </summary>
		/// <param name="text">Текст ошибки</param>
		public static void Save(string text)
		{
            ErrorHandler.SaveError(new System.Exception(), ErrorType.User, ErrorSource.MapViewer, text);
		}
	}
}
