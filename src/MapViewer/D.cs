using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;

namespace MapViewer
{
	/// <summary>
	/// Объект для работы с локализацией
	/// </summary>
	public static class D
	{
		static ResourceManager rs;

		/// <summary>
		/// Инициализация объекта для локализации
		/// </summary>
		public static void Init()
		{
			if (rs == null)
			{
				Assembly asm = Assembly.GetExecutingAssembly();
				rs = new ResourceManager("MapViewer.Localization.LocalizationStrings", asm);
			}
		}

		/// <summary>
		/// Возвращает переводимую строку
		/// </summary>
		/// <param name="prototype">Строка для перевода</param>
		/// <returns>Перевод, или сама строка</returns>
		public static string W(string prototype)
		{
			if (rs == null) return "";

			string str = rs.GetString(prototype);
			if (str == null)
				return prototype;
			else
				return str;
		}
	}
}
