/*
 * Shows errors in a WinForms message box and appends them as tab-separated lines (time, type,
 * source, text) to MapViewer.log in the application folder. ShowError can log before showing.
 * SaveError puts an optional message ahead of the exception text. SaveEntry does every write under
 * one lock and drops IO and access failures.
 */
using System;
using System.IO;

namespace Common.Logging
{
	public enum ErrorType { User, Fatal, ComponentLogic, Error, Info }

	public enum ErrorSource { MapViewer, OpenMapFile, MapComponent, MapModule }

	/// <summary>
	/// Отображение ошибок и запись их в журнал (Mate.strAppFolder + "MapViewer.log")
	/// </summary>
	public static class ErrorHandler
	{
		private static readonly object logLock = new object();

		/// <summary>
		/// Показывает ошибку; save - записать её и в журнал
		/// </summary>
		public static void ShowError(ErrorType type, ErrorSource source, string text, bool save)
		{
			if (save)
				SaveEntry(type, source, text);
			// Only ErrorType.Info gets the information icon; every other type shows the error
			// icon, and the caption is the source's enum name.
			System.Windows.Forms.MessageBox.Show(text, source.ToString(), System.Windows.Forms.MessageBoxButtons.OK,
				type == ErrorType.Info ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Error);
		}

		public static void SaveError(Exception exception, ErrorType type, ErrorSource source, string message = "")
		{
			SaveEntry(type, source, string.IsNullOrEmpty(message) ? exception.ToString() : message + Environment.NewLine + exception);
		}

		public static void SaveEntry(ErrorType type, ErrorSource source, string text)
		{
			lock (logLock)
			{
				try
				{
					File.AppendAllText(Mate.strAppFolder + "MapViewer.log", string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}{4}", DateTime.Now, type, source, text, Environment.NewLine));
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}
	}
}
