using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace MapViewer
{
	/// <summary>
	/// Маркер на карте
	/// </summary>
	class VeldatixObject
	{
        /// <summary>
        /// Id объекта используется для идентификации выбранного объекта
        /// </summary>
        public int ObjectId;

		/// <summary>
		/// Широта
		/// </summary>
		public double Latitude;
		/// <summary>
		/// Долгота
		/// </summary>
		public double Longitude;

		/// <summary>
		/// Координата Х на карте
		/// </summary>
		public int RenderX;
		/// <summary>
		/// Координата Y на карте
		/// </summary>
		public int RenderY;

		/// <summary>
		/// Картинка иконки
		/// </summary>
		public Image VeldatixImage;

		/// <summary>
		/// Название иконки
		/// </summary>
		public String IconFileName;

		/// <summary>
		/// Установить иконку по умолчанию
		/// </summary>
		public void SetDefaultImage()
		{
			VeldatixImage = MapResources.IconDefault;
		}

		/// <summary>
		/// Установить иконку из файла
		/// </summary>
		/// <param name="fileName">Имя файла с иконкой</param>
		public void SetIcon(String fileName)
		{
			// A failed load also records the name, so a broken file is not retried on every call.
			if (fileName == IconFileName) return;

			try
			{
				Image img;
				// .ico files go through Icon and are converted to a bitmap, so the icon itself can
				// be disposed at once.
				if(fileName.ToLower().EndsWith(".ico")) {
					var iconImg = new Icon(fileName);
					img = iconImg.ToBitmap();
					iconImg.Dispose();
				}
				else
					img = Image.FromFile(fileName);

				// The default image is shared by every object without its own icon, so it is never
				// disposed.
				if (VeldatixImage != MapResources.IconDefault) VeldatixImage.Dispose();
				else VeldatixImage = null;
				VeldatixImage = img;
				IconFileName = fileName;
			}
			catch
			{
				if (VeldatixImage != MapResources.IconDefault) VeldatixImage.Dispose();
				IconFileName = fileName;
				SetDefaultImage();
			}
		}

		/// <summary>
		/// Прямоугольник под информационную наклейку
		/// </summary>
		public Rectangle RectangleInfo;

		/// <summary>
		/// Название
		/// </summary>
		public String Title = "";

		/// <summary>
		/// Примечания
		/// </summary>
		public String Note = "";

		/// <summary>
		/// Отображать дополнительную информацию
		/// </summary>
		public Boolean InfoVisible = true;

		/// <summary>
		/// Основной цвет подписи
		/// </summary>
		public Color BaseColor = Color.Black;

		/// <summary>
		/// Цвет тени
		/// </summary>
		public Color BaseShadow = Color.Black;

		/// <summary>
		/// Цвет примечания
		/// </summary>
		public Color NoteColor = Color.LightGray;

		/// <summary>
		/// Конструктор
		/// </summary>
		public VeldatixObject()
		{
			VeldatixImage = MapResources.IconDefault;
			// Overrides the Black field initializer.
			BaseColor = Color.LightGray;
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		public VeldatixObject(String fileName)
		{
			// The path is relative to the application folder; a missing or unreadable file throws
			// from the constructor.
			VeldatixImage = Image.FromFile(Application.StartupPath + "\\" + fileName);
			BaseColor = Color.LightGray;
		}

		/// <summary>
		/// Мигать
		/// </summary>
		public Boolean IsEmergencyObject = false;
	}
}
