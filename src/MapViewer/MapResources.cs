/*
 * Loads the map's icons once from resources embedded in the executing assembly and keeps them in
 * shared static fields that other code reads directly. Init must run before these fields are used,
 * because until then they are null. Loading happens in a fixed order inside one try block, and any
 * failure is swallowed, so the fields that come after the failing resource stay null.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace MapViewer
{
	/// <summary>
	/// Ресурсы карты
	/// </summary>
	static class MapResources
	{
		/// <summary>
		/// Иконка абонента по умолчанияю
		/// </summary>
		public static Image IconDefault;

        /// <summary>
        /// Аэропорт
        /// </summary>
        public static Icon Airport;

		/// <summary>
		/// АЗС
		/// </summary>
		public static Icon Azs;

        /// <summary>
        /// Банк
        /// </summary>
        public static Icon Bank;

        /// <summary>
        /// Кафе
        /// </summary>
        public static Icon Bar;

        /// <summary>
        /// Кемпинг
        /// </summary>
        public static Icon Camping;

        /// <summary>
        /// Собор
        /// </summary>
        public static Icon Church;

        /// <summary>
        /// Кинотеатр
        /// </summary>
        public static Icon Cinema;

        /// <summary>
        /// Телефонная станция / УВС-связь
        /// </summary>
        public static Icon Communication;

        /// <summary>
        /// Heliport icon, loaded from Heliport.ico by Init; null until Init has reached it.
        /// </summary>
        public static Icon Heliport;

        /// <summary>
        /// Отель
        /// </summary>
        public static Icon Hotel;

        /// <summary>
        /// Библиотека
        /// </summary>
        public static Icon Library;

        /// <summary>
        /// Магазин
        /// </summary>
        public static Icon Market;

        /// <summary>
        /// Медицина
        /// </summary>
        public static Icon Medicine;

        /// <summary>
        /// Музей
        /// </summary>
        public static Icon Museum;

        /// <summary>
        /// Общий обект
        /// </summary>
        public static Icon CommonObject;

        /// <summary>
        /// Отделение почты
        /// </summary>
        public static Icon Post;

        /// <summary>
        /// Речной вокзал / Речпорт
        /// </summary>
        public static Icon Dock;

        /// <summary>
        /// Ресторан
        /// </summary>
        public static Icon Restaurant;

        /// <summary>
        /// Учебное заведение
        /// </summary>
        public static Icon School;

        /// <summary>
        /// Придорожная остановка
        /// </summary>
        public static Icon HighwayPk;

		/// <summary>
		/// Инициализация ресурсов
		/// </summary>
		public static void Init()
		{
			// IconDefault marks whether loading has happened, so repeated Init calls do nothing.
			// It is assigned first, so a failure later in the list still leaves it set, and a
			// later call does not retry the remaining icons.
			if (IconDefault == null)
				try
				{
					var assembly = Assembly.GetExecutingAssembly();
					var name = assembly.GetName().Name;

					// The default icon is a PNG loaded as an Image rather than an Icon. GDI+ needs
					// the source stream to stay open for the Image's lifetime, which is why the
					// stream is not closed here.
					IconDefault = Image.FromStream(assembly.GetManifestResourceStream(name + ".Icons.AbonentDefault.png"));
					// GetManifestResourceStream returns null for a missing resource name. The Icon
					// constructor then throws, and control jumps to the empty catch.
					Airport = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Airport.ico"));
                    Azs = new Icon(assembly.GetManifestResourceStream(name + ".Icons.AZS.ico"));
                    Bank = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Bank.ico"));
                    Bar = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Bar.ico"));
                    Camping = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Camping.ico"));
                    Church = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Church.ico"));
                    Cinema = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Cinema.ico"));
                    Communication = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Communication.ico"));
                    Heliport = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Heliport.ico"));
                    Hotel = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Hotel.ico"));
                    Library = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Library.ico"));
                    Market = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Market.ico"));
                    Medicine = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Medicine.ico"));
                    Museum = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Museum.ico"));
                    // The field name and the file name differ here: CommonObject is read from
                    // Object.ico.
                    CommonObject = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Object.ico"));
                    Post = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Post.ico"));
                    Dock = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Dock.ico"));
                    Restaurant = new Icon(assembly.GetManifestResourceStream(name + ".Icons.Restaurant.ico"));
                    School = new Icon(assembly.GetManifestResourceStream(name + ".Icons.School.ico"));
                    // The last icon in the list is loaded only if every icon before it succeeded.
                    HighwayPk = new Icon(assembly.GetManifestResourceStream(name + ".Icons.HighwayPk.ico"));
				}
				catch
				{
				}
		}
	}
}
