using System;
using System.Windows.Forms;
using System.Drawing;
using TatukGIS.NDK;

namespace MapViewer
{
	/// <summary>
	/// Формирует точку на локации TatukGIS
	/// </summary>
	class VeldatixTatukObject
	{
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
		/// Координаты на карте
		/// </summary>
		public TGIS_Point MapCoords;

		/// <summary>
		/// Название иконки
		/// </summary>
		public string IconFileName;

		/// <summary>
		/// Иконка
		/// </summary>
		public Image IconImage;

		/// <summary>
		/// Значёк объекта
		/// </summary>
		public TGIS_Shape Shp;

		/// <summary>
		/// Слой объектов
		/// </summary>
		readonly TGIS_LayerVector abonentLayer;

		/// <summary>
		/// Порядок отрисовки на карте, чем больше, тем на верх
		/// </summary>
		public int Index { get; private set; }

		/// <summary>
		/// Название
		/// </summary>
		public string Title = "";

		/// <summary>
		/// Примечания
		/// </summary>
		public string Note = "";

		/// <summary>
		/// Отображать дополнительную информацию
		/// </summary>
		public Boolean InfoVisible = true;

		/// <summary>
		/// Основной цвет подписи
		/// </summary>
		public Color BaseColor = Color.Black;

		/// <summary>
		/// Цвет примечания
		/// </summary>
		public Color NoteColor = Color.LightGray;

		/// <summary>
		/// Мигать
		/// </summary>
		public Boolean IsEmergencyObject = false;

		/// <summary>
		/// Область под иконку
		/// </summary>
		public RectangleF RectangleIcon;

		/// <summary>
		/// Область под инфотабличку
		/// </summary>
		public RectangleF RectangleInfo;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="iconFileName">Имя файла с иконкой</param>
		/// <param name="abonentLayer">ObjectLayer</param>
		/// <param name="index">Порядок в стэке</param>
		public VeldatixTatukObject(string iconFileName, TGIS_LayerVector abonentLayer, int index)
		{
			this.abonentLayer = abonentLayer;

			Index = index;
			BaseColor = Color.LightGray;

			Shp = abonentLayer.CreateShape(TGIS_ShapeType.Point);

			// Lets code holding the shape find this object again; every new shape needs it.
			Shp.TagPointer = this;

			// IconFileName starts null, so any non-null name is loaded here.
			SetIcon(iconFileName);
		}

		/// <summary>
		/// Установить координаты
		/// </summary>
		/// <param name="point">Координаты</param>
		public void SetCoordinates(TGIS_Point point)
		{
			// 0,0 Тут точно не может быть правильных координат
			if (point.X == 0 && point.Y == 0) return;

			MapCoords = point;
			Shp.SetPosition(MapCoords);

			// A shape that was hidden is shown again once a real position arrives.
			if (Shp.IsHidden) Shp.IsHidden = false;
		}

		/// <summary>
		/// Поместить обект в указанный споверх всех
		/// </summary>
		public void BringToFront(int index)
		{
			// The shape is recreated rather than moved; after this, any reference to the previous
			// Shp points to a shape no longer on the layer.
			Index = index;

			// Удаляем объект со слоя
			abonentLayer.Items.Remove(Shp);
			// Создаём новый
			Shp = abonentLayer.CreateShape(TGIS_ShapeType.Point);

			Shp.TagPointer = this;

			Shp.Lock(TGIS_Lock.TGIS_LockProject);
			Shp.SetPosition(MapCoords);
			Shp.Unlock();

			// The name is unchanged, so this keeps the current image instead of reloading it.
			SetIcon(IconFileName);
		}

		/// <summary>
		/// Подставляет иконку на объект
		/// </summary>
		/// <param name="iconFileName">Имя иконки</param>
		public void SetIcon(string iconFileName)
		{
			if (IconFileName != iconFileName)
				try
				{
					Image img;
					try
					{
						if(iconFileName.ToLower().EndsWith(".ico")) 
						{
							var iconImg = new Icon(iconFileName);
							img = iconImg.ToBitmap();
							iconImg.Dispose();
						}
						else
							img = Image.FromFile(iconFileName);
					}
					catch
					{
						// An unreadable file falls back to the default image, yet its name is
						// still stored, so it is not retried.
						img = MapResources.IconDefault;
					}

					// IconImage is null on the first call; the shared default image is never
					// disposed.
					if (IconImage != null && IconImage != MapResources.IconDefault)
						IconImage.Dispose();
					IconImage = img;
					IconFileName = iconFileName;
				}
				catch
				{
					// IconFileName is left unchanged here, so the next call with the same name
					// tries again.
					IconImage = MapResources.IconDefault;
				}
		}

		/// <summary>
		/// Показать объект
		/// </summary>
		public void Show()
		{
			Shp.IsHidden = false;
		}

		/// <summary>
		/// Скрыть объект
		/// </summary>
		public void Hide()
		{
			Shp.IsHidden = true;
		}

		/// <summary>
		/// Удаление с карты
		/// </summary>
		public void Remove()
		{
			abonentLayer.Items.Remove(Shp);
		}
	}
}
