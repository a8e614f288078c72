/*
 * Builds the global style tables that the map renderer looks up by feature type code. There are
 * three static arrays of RenderType subclasses: 256 line styles, MapVector.MaxPolygonTypes polygon
 * styles and 65536 point/label styles, each indexed directly by the code. Init must run before any
 * of them is read, because until then every slot is null. Init creates fonts, loads texture
 * brushes from embedded resources, fills each array with a default entry and then overwrites the
 * known codes through Set. Calling Init again first disposes the entries from the previous call
 * and then builds fresh ones in the same slots.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace MapViewer
{
    public static class Types
    {
        /// <summary>
        /// Base style record shared by the three tables. Exist starts at 0 and only a subclass Set
        /// call raises it to 1. Color starts as the default Color value, Font starts null and
        /// Description starts as an empty string. The fields are public and mutable, so any code
        /// holding an entry can read or change them directly.
        /// </summary>
        public class RenderType
        {
            /// <summary>
            /// Stored as an int flag rather than a bool: 0 means the slot still holds defaults and
            /// 1 means a Set call configured it.
            /// </summary>
            public int Exist = 0;
            public Color Color;
            public Font Font;
            public String Description = "";
            
            /// <summary>
            /// Releases the Font if there is one, then blanks Color and Description. Exist is left
            /// as it was, so an entry disposed here still reports whatever Exist value it had.
            /// </summary>
            public void Dispose()
            {
                // The null check matters for point entries whose Set was never called, because
                // their Font stays null after construction.
                if (Font != null)
                    Font.Dispose();

                Color = Color.Empty;
                Description = null;
            }
        }

        /// <summary>
        /// Point and label style: adds an optional Icon to the base fields, drawn for codes that
        /// Init pairs with a MapResources image.
        /// </summary>
        public class RenderTypePoint : RenderType
        {
            public Icon Icon;

            /// <summary>
            /// Declared with new, so it hides the base method instead of overriding it. Which
            /// Dispose runs depends on the static type of the reference. Init calls it through a
            /// RenderTypePoint array, so this version runs there.
            /// </summary>
            public new void Dispose()
            {
                base.Dispose();
            }

            /// <summary>
            /// Three-argument form used for the place-name codes, which have no icon. It forwards a
            /// null Icon to the full overload.
            /// </summary>
            public void Set(Color color, Font font, String description)
            {
                Set(color, font, description, null);
            }

            /// <summary>
            /// Overwrites every field and sets Exist to 1. Font is a reference type, so the entry
            /// stores a reference to the caller's Font, and every entry given the same Font object
            /// points at one instance.
            /// </summary>
            public void Set(Color color, Font font, String description, Icon icon)
            {
                Exist = 1;
                Color = color;
                Font = font;
                Description = description;
                Icon = icon;
            }
        }

        /// <summary>
        /// Line style: besides the base fields it carries a Roads.DrawLine delegate that selects
        /// the routine used to draw this line type.
        /// </summary>
        public class RenderTypeLine : RenderType
        {
            /// <summary>
            /// Delegate chosen per line code in Init, for example Roads.DrawRoad for code 0x00 and
            /// Roads.DrawRailRoad for code 0x14.
            /// </summary>
            public Roads.DrawLine Draw;

            /// <summary>
            /// Hides the base Dispose the same way as the point class does. Draw is left assigned.
            /// </summary>
            public new void Dispose()
            {
                base.Dispose();
            }

            /// <summary>
            /// Sets Exist to 0 explicitly, which matches the field default. Init calls Set on every
            /// line slot right after constructing it, so after Init every line entry reports Exist
            /// = 1.
            /// </summary>
            public RenderTypeLine()
            {
                Exist = 0;
            }

            /// <summary>
            /// Argument order differs from the point Set: the color comes first, then the draw
            /// delegate, then the font and the description.
            /// </summary>
            public void Set(Color color, Roads.DrawLine draw, Font font, String description)
            {
                Exist = 1;
                Color = color;
                Font = font;
                Description = description;
                Draw = draw;
            }
        }

        /// <summary>
        /// Polygon style: fills with a Brush instead of using the base Color, and HasBackGround
        /// records a per-type flag that Init sets to true for buildings, bases and similar areas.
        /// </summary>
        public class RenderTypePolygon : RenderType
        {
            /// <summary>
            /// Unconfigured polygon codes keep this system white brush, so a polygon of an unlisted
            /// type still has a non-null brush.
            /// </summary>
            public Brush Brush = Brushes.White;
            public Boolean HasBackGround = false;

            /// <summary>
            /// Runs the base cleanup, then drops the Brush reference without disposing the brush.
            /// The same brush object can be held by several entries, for example the water texture.
            /// </summary>
            public new void Dispose()
            {
                base.Dispose();
                Brush = null;
            }

            public RenderTypePolygon()
            {
            }

            /// <summary>
            /// Does not touch Color, so polygon entries keep the default Color and rely on Brush
            /// alone. The brush can be null when a texture resource was not found, because
            /// GetTextureFromResource returns null in that case.
            /// </summary>
            public void Set(Brush brush, Boolean hasBackGround, Font font, String description)
            {
                HasBackGround = hasBackGround;
                Brush = brush;
                Font = font;
                Description = description;
                Exist = 1;
            }
        }

        /// <summary>
        /// One slot per byte-sized line code, 0x00 through 0xFF. Init fills all 256 slots.
        /// </summary>
        public static RenderTypeLine[] LinesTypes = new RenderTypeLine[256];
        /// <summary>
        /// Init writes indices up to 130 directly, so MapVector.MaxPolygonTypes must be greater
        /// than 130, otherwise those Set calls throw IndexOutOfRangeException.
        /// </summary>
        public static RenderTypePolygon[] PolygonsTypes = new RenderTypePolygon[MapVector.MaxPolygonTypes];
        /// <summary>
        /// One slot for every 16-bit point code. For example code 0x2A05 is index 10757. Init's
        /// loop bound 0x10000 equals this length.
        /// </summary>
        public static RenderTypePoint[] LabelType = new RenderTypePoint[65536];
        public static SolidBrush ZoneBrush = null;

        /// <summary>
        /// Kept in static fields so that many polygon entries can share one TextureBrush instance.
        /// They are reassigned on each Init call.
        /// </summary>
        private static TextureBrush textureBrushWater;
        private static TextureBrush textureBrushWaterSand;
        private static TextureBrush textureBrushSwamp;
        private static TextureBrush textureBrushCemetry;


        /// <summary>
        /// Looks up an embedded image resource and wraps it in a TextureBrush. Returns null instead
        /// of throwing when the resource is absent.
        /// </summary>
        private static TextureBrush GetTextureFromResource(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name is formed as the assembly's simple name, then ".BrushPatterns.",
            // then the file name. For example an assembly whose simple name is MapViewer would
            // look up "MapViewer.BrushPatterns.Water.bmp".
            var name = assembly.GetName().Name;
            var stream = assembly.GetManifestResourceStream(name + ".BrushPatterns." +  fileName);

            // GetManifestResourceStream returns null for an unknown name, and this branch turns
            // that into a null brush result.
            if (stream != null)
            {
                // The stream is not closed here. GDI+ requires the source stream of
                // Image.FromStream to stay open for as long as the image is in use.
                return new TextureBrush(Image.FromStream(stream));
            }

            return null;
        }

        /// <summary>
        /// Rebuilds all three tables. It must run before rendering reads them, and the polygon
        /// section must come after the texture loads that it uses.
        /// </summary>
        public static void Init()
        {
            // Each Init call creates new Font objects. Sizes are in points, the default unit of
            // this Font constructor, and each font is handed to many entries rather than being
            // copied.
            Font fontDefault = new Font("Arial", 8.0f, FontStyle.Regular);
            Font fontLines = new Font("Arial", 8.0f, FontStyle.Regular);
            // The largest face in the set (12 pt bold), used for the first three city-size codes
            // 0x0100 to 0x0300.
            Font fontIdXXXX0000 = new Font("Arial", 12.0f, FontStyle.Bold);

            Font fontCinema = new Font("Arial", 7.0f, FontStyle.Bold);
            Font fontStore2 = new Font("Arial", 8.0f, FontStyle.Bold);

            Font fontLabel = new Font("Arial", 10.0f, FontStyle.Regular);

            Font fontMarket = new Font("Arial", 8.0f, FontStyle.Bold);

            Font fontOther = new Font("Arial", 8.0f, FontStyle.Bold);

            Font fontIdXXXX80 = new Font("Arial", 7.0f, FontStyle.Bold);

            Font fontSchool = new Font("Arial", 10.0f, FontStyle.Regular);

            Font fontIdXXXX50 = new Font("Arial", 9.0f, FontStyle.Regular);



            // These loads must come before the polygon Set calls below, which pass these fields as
            // brushes. Any brush whose resource is missing stays null.
            textureBrushWater = GetTextureFromResource("Water.bmp");
            textureBrushWaterSand = GetTextureFromResource("WaterSand.bmp");
            textureBrushSwamp = GetTextureFromResource("Swamp.bmp");
            textureBrushCemetry = GetTextureFromResource("Cemetry.bmp");

            // Replaces every polygon slot, so unlisted codes still get a non-null default entry.
            for (int i = 0; i < MapVector.MaxPolygonTypes; i++)
            {
                // On the first Init the slots are null. On later calls this releases the entry
                // built by the previous call before it is replaced.
                if (PolygonsTypes[i] != null) PolygonsTypes[i].Dispose();

                PolygonsTypes[i] = new RenderTypePolygon();
                // Default description embeds the index, for example slot 42 reads "Type = 42"
                // unless a Set call below replaces it.
                PolygonsTypes[i].Description = "Type = " + i;
            }

            // Color.FromArgb with three arguments gives alpha 255, so this fill is fully opaque.
            // Codes 1 and 2 share the same gray but get separate SolidBrush instances.
            PolygonsTypes[1].Set(new SolidBrush(Color.FromArgb(228, 228, 228)), false, fontLabel, D.W("Cities - Large urban area > 200K"));
            PolygonsTypes[2].Set(new SolidBrush(Color.FromArgb(228, 228, 228)), false, fontLabel, D.W("Cities - Small urban area < 200K"));
            PolygonsTypes[3].Set(new SolidBrush(Color.FromArgb(201, 213, 183)), false, fontLabel, D.W("Cities - Rural housing area"));
            // HasBackGround is true for this type, unlike the urban-area codes above.
            PolygonsTypes[4].Set(new SolidBrush(Color.FromArgb(128, 128, 128)), true, fontLabel, D.W("Military base"));
            PolygonsTypes[5].Set(new SolidBrush(Color.FromArgb(240, 240, 240)), false, fontLabel, D.W("Parking lot"));


            PolygonsTypes[6].Set(new SolidBrush(Color.FromArgb(209, 183, 105)), true, fontLabel, D.W("Buildings - Parking garage"));
            PolygonsTypes[7].Set(new SolidBrush(Color.FromArgb(248, 184, 128)), false, fontLabel, D.W("Man made - Airport"));
            PolygonsTypes[8].Set(new SolidBrush(Color.FromArgb(248, 184, 128)), true, fontLabel, D.W("Man made - Shopping center"));
            PolygonsTypes[9].Set(new SolidBrush(Color.FromArgb(248, 184, 128)), false, fontLabel, D.W("Man made - Marina"));
            PolygonsTypes[10].Set(new SolidBrush(Color.FromArgb(255, 225, 169)), true, fontLabel, D.W("Man made - University/College"));

            PolygonsTypes[11].Set(new SolidBrush(Color.FromArgb(255, 225, 169)), true, fontLabel, D.W("Man made - Hospital"));
            PolygonsTypes[12].Set(new SolidBrush(Color.FromArgb(192, 192, 192)), true, fontLabel, D.W("Man made - Industrial complex"));
            PolygonsTypes[13].Set(new SolidBrush(Color.FromArgb(255, 210, 150)), false, fontLabel, D.W("Man made - Reservation"));
            PolygonsTypes[14].Set(new SolidBrush(Color.FromArgb(224, 224, 224)), false, fontLabel, D.W("Man made - Airport runway"));
            // Codes 15 to 18 are skipped and keep the white default brush and their "Type = n"
            // description.
            PolygonsTypes[19].Set(new SolidBrush(Color.FromArgb(203, 203, 150)), true, fontLabel, D.W("Man made - Buildings/Man made area"));

            // Codes 20, 21 and 22 receive identical settings.
            PolygonsTypes[20].Set(new SolidBrush(Color.FromArgb(163, 213, 133)), false, fontLabel, D.W("Land - National park"));
            PolygonsTypes[21].Set(new SolidBrush(Color.FromArgb(163, 213, 133)), false, fontLabel, D.W("Land - National park"));
            PolygonsTypes[22].Set(new SolidBrush(Color.FromArgb(163, 213, 133)), false, fontLabel, D.W("Land - National park"));
            PolygonsTypes[23].Set(new SolidBrush(Color.FromArgb(211, 253, 147)), false, fontLabel, D.W("Man made - City park"));
            PolygonsTypes[24].Set(new SolidBrush(Color.FromArgb(177, 255, 177)), false, fontLabel, D.W("Sports - Golf course"));

            PolygonsTypes[25].Set(new SolidBrush(Color.FromArgb(255, 207, 167)), false, fontLabel, D.W("Sports - Sports complex"));
            // Uses the cemetery texture, which may be null if its resource was not embedded.
            PolygonsTypes[26].Set(textureBrushCemetry, false, fontLabel, D.W("Man made - cemetry"));
            PolygonsTypes[30].Set(new SolidBrush(Color.FromArgb(163, 213, 133)), false, fontLabel, D.W("Land - State park"));
            PolygonsTypes[31].Set(new SolidBrush(Color.FromArgb(163, 213, 133)), false, fontLabel, D.W("Land - State park"));
            PolygonsTypes[32].Set(new SolidBrush(Color.FromArgb(163, 213, 133)), false, fontLabel, D.W("Land - State park"));

            // From here on, every water code shares the single textureBrushWater instance.
            PolygonsTypes[40].Set(textureBrushWater, false, fontLabel, D.W("Water - sea / ocean"));
            PolygonsTypes[41].Set(textureBrushWater, false, fontLabel, D.W("Water - Blue-Unknown"));
            PolygonsTypes[50].Set(textureBrushWater, false, fontLabel, D.W("Water - Sea"));
            PolygonsTypes[59].Set(textureBrushWater, false, fontLabel, D.W("Water - Blue-Unknown"));
            PolygonsTypes[60].Set(textureBrushWater, false, fontLabel, D.W("Water - large lake (250-600 km2)"));

            PolygonsTypes[61].Set(textureBrushWater, false, fontLabel, D.W("Water - large lake (77-250 km2)"));
            PolygonsTypes[62].Set(textureBrushWater, false, fontLabel, D.W("Water - medium lake (25-77 km2)"));
            PolygonsTypes[63].Set(textureBrushWater, false, fontLabel, D.W("Water - medium lake (11-25 km2)"));
            PolygonsTypes[64].Set(textureBrushWater, false, fontLabel, D.W("Water - small lake (0.25-11 km2)"));
            PolygonsTypes[65].Set(textureBrushWater, false, fontLabel, D.W("Water - small lake (<0.25 km2)"));
            
            PolygonsTypes[66].Set(textureBrushWater, false, fontLabel, D.W("Water - major lake (>3.3 tkm2)"));
            PolygonsTypes[67].Set(textureBrushWater, false, fontLabel, D.W("Water - major lake (1.1 - 3.3 tkm2)"));
            PolygonsTypes[68].Set(textureBrushWater, false, fontLabel, D.W("Water - large lake (0.6 - 1.1 tkm2)"));
            PolygonsTypes[69].Set(textureBrushWater, false, fontLabel, D.W("Water - Blue-unknown"));
            PolygonsTypes[70].Set(textureBrushWater, false, fontLabel, D.W("Water - Major river (> 1 km)"));

            PolygonsTypes[71].Set(textureBrushWater, false, fontLabel, D.W("Water - Large river (200 m - 1 km)"));
            PolygonsTypes[72].Set(textureBrushWater, false, fontLabel, D.W("Water - Medium river (40 m - 200 m)"));
            PolygonsTypes[73].Set(textureBrushWater, false, fontLabel, D.W("Water - Small river (<40 m)"));
            // Code 74 uses an opaque white solid brush instead of the water texture, even though
            // it sits among the water codes.
            PolygonsTypes[74].Set(new SolidBrush(Color.FromArgb(255, 255, 255)), false, fontLabel, D.W("Map selection area"));
            PolygonsTypes[76].Set(textureBrushWater, false, fontLabel, D.W("Water - Intermittent water"));

            PolygonsTypes[77].Set(new SolidBrush(Color.FromArgb(0, 255, 255)), false, fontLabel, D.W("Land - Glacier"));
            PolygonsTypes[78].Set(new SolidBrush(Color.FromArgb(211, 253, 147)), false, fontLabel, D.W("Man made - Orchard/plantation"));
            PolygonsTypes[79].Set(new SolidBrush(Color.FromArgb(211, 245, 165)), false, fontLabel, D.W("Land - Scrub"));
            PolygonsTypes[80].Set(new SolidBrush(Color.FromArgb(183, 233, 153)), false, fontLabel, D.W("Land - Forest"));
            // Uses the swamp texture, and code 83 below uses the water-sand texture. Each may be
            // null on a missing resource.
            PolygonsTypes[81].Set(textureBrushSwamp, false, fontLabel, D.W("Water - Wetland/swamp"));

            PolygonsTypes[82].Set(new SolidBrush(Color.FromArgb(168, 229, 199)), false, fontLabel, D.W("Land - Tundra"));
            PolygonsTypes[83].Set(textureBrushWaterSand, false, fontLabel, D.W("Water - Sand"));
            // The jump from 83 to 108 leaves codes 84 to 107 at their defaults.
            PolygonsTypes[108].Set(new SolidBrush(Color.FromArgb(203, 203, 150)), true, fontLabel, D.W("Residential building"));
            PolygonsTypes[111].Set(new SolidBrush(Color.FromArgb(159, 159, 106)), true, fontLabel, D.W("Industrial building"));

            // Codes 128 and 130 are the highest indices written, which sets the minimum size noted
            // for the array.
            PolygonsTypes[128].Set(textureBrushWater, false, fontLabel, D.W("Water"));
            PolygonsTypes[130].Set(new SolidBrush(Color.FromArgb(183, 233, 153)), false, fontLabel, D.W("Undersized forest"));

            // Gives every one of the 65536 point codes an entry. Codes never passed to Set keep
            // Exist 0, a null Font, a null Icon and an empty Description.
            for (int i = 0; i < 0x10000; i++)
            {
                // Same re-initialisation rule as for polygons: old entries from an earlier Init
                // are disposed before they are replaced.
                if (LabelType[i] != null) LabelType[i].Dispose();

                LabelType[i] = new RenderTypePoint();
            }
            // The settlement codes 0x0100 through 0x1100 use the three-argument Set, so these
            // entries carry no icon, and their font steps down with the population class.
            LabelType[0x0100].Set(Color.FromArgb(0, 0, 0), fontIdXXXX0000, D.W("Large city (>10M)"));
            LabelType[0x0200].Set(Color.FromArgb(0, 0, 0), fontIdXXXX0000, D.W("Large city (5-10M)"));
            LabelType[0x0300].Set(Color.FromArgb(0, 0, 0), fontIdXXXX0000, D.W("Large city (2-5M)"));
            LabelType[0x0400].Set(Color.FromArgb(0, 0, 0), fontStore2, D.W("Large city (1-2M)"));
            LabelType[0x0500].Set(Color.FromArgb(0, 0, 0), fontLines, D.W("Medium city (0.5-1M)"));
            LabelType[0x0600].Set(Color.FromArgb(0, 0, 0), fontOther, D.W("Medium city (200-500K)"));
            LabelType[0x0700].Set(Color.FromArgb(0, 0, 0), fontLines, D.W("Medium city (100-200K)"));
            LabelType[0x0800].Set(Color.FromArgb(0, 0, 0), fontLines, D.W("Small city (50-100K)"));
            LabelType[0x0900].Set(Color.FromArgb(0, 0, 0), fontCinema, D.W("Small city (20-50K)"));
            LabelType[0x0A00].Set(Color.FromArgb(0, 0, 0), fontCinema, D.W("Small city/town (10-20K)"));
            LabelType[0x0B00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Small city/town (5-10K)"));
            LabelType[0x0C00].Set(Color.FromArgb(0, 0, 0), fontCinema, D.W("Settlement (2-5K)"));
            LabelType[0x0D00].Set(Color.FromArgb(0, 0, 0), fontLines, D.W("Settlement (1-2K)"));
            LabelType[0x0E00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Settlement (500-1K)"));
            LabelType[0x0F00].Set(Color.FromArgb(0, 0, 0), fontLines, D.W("Settlement (200-500)"));

            LabelType[0x1000].Set(Color.FromArgb(0, 0, 0), fontLines, D.W("Settlement (100-200)"));
            LabelType[0x1100].Set(Color.FromArgb(0, 0, 0), fontLines, D.W("Settlement (<100)"));
            // Codes 0x1200 to 0x1E00 and 0x2000 to 0x2700 are not set and keep the empty default
            // entry.
            LabelType[0x1F00].Set(Color.FromArgb(0, 0, 0), fontOther, D.W("Country/parish name"));
            LabelType[0x2800].Set(Color.FromArgb(0, 0, 0), fontMarket, D.W("Label"));
            // The nineteen codes 0x2A00 through 0x2A12 are configured identically, all with the
            // restaurant icon and the 7 pt bold font.
            LabelType[0x2A00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A01].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A02].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A03].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A04].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A05].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A06].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A07].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A08].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A09].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A0A].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A0B].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A0C].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A0D].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A0E].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A0F].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A10].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A11].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x2A12].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);

            LabelType[0x2B00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Hotel"), MapResources.Hotel);
            LabelType[0x2B01].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Hotel"), MapResources.Hotel);
            LabelType[0x2B02].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Hotel"), MapResources.Hotel);
            // Code 0x2B03 breaks the hotel run and gets the camping icon instead.
            LabelType[0x2B03].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Camping"), MapResources.Camping);
            LabelType[0x2B04].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Hotel"), MapResources.Hotel);

            LabelType[0x2C00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2C01].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2C02].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Museum"), MapResources.Museum);
            LabelType[0x2C03].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Library"), MapResources.Library);
            LabelType[0x2C04].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2C05].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("School"), MapResources.School);
            // Codes 0x2C06 to 0x2C0A are skipped and stay unconfigured.
            LabelType[0x2C0B].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Church/mosque/etc"), MapResources.Church);

            LabelType[0x2D00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2D01].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2D02].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Bar"), MapResources.Bar);
            LabelType[0x2D03].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Cinema"), MapResources.Cinema);
            LabelType[0x2D04].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2D05].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            // Codes 0x2D06 and 0x2D08 are skipped between these entries.
            LabelType[0x2D07].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2D09].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);

            LabelType[0x2E00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E01].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E02].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E03].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E04].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E05].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E06].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E07].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E08].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E09].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E0A].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);
            LabelType[0x2E0B].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Market"), MapResources.Market);

            LabelType[0x2F00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            // Several unrelated codes share an icon. For example the AZS icon is used for both
            // 0x2F01 and 0x4400 below.
            LabelType[0x2F01].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("AZS"), MapResources.Azs);
            LabelType[0x2F04].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Airport"), MapResources.Airport);
            LabelType[0x2F05].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Post"), MapResources.Post);
            LabelType[0x2F06].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Bank"), MapResources.Bank);
            LabelType[0x2F07].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2F09].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Dock"), MapResources.Dock);
            LabelType[0x2F10].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2F11].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2F12].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Communication"), MapResources.Communication);
            LabelType[0x2F13].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2F14].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2F15].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x2F17].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);

            // Codes 0x3000 and 0x3001 are not set. Only 0x3002 to 0x3004 are configured in this
            // block.
            LabelType[0x3002].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Hospital"), MapResources.Medicine);
            LabelType[0x3003].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);
            LabelType[0x3004].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);

            // From here on most codes have a zero low byte and stand alone, for example 0x4300 and
            // 0x4400, while their neighbours stay at defaults.
            LabelType[0x4300].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Dock"), MapResources.Dock);
            LabelType[0x4400].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("AZS"), MapResources.Azs);
            LabelType[0x4500].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Restaurant"), MapResources.Restaurant);
            LabelType[0x4600].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Bar"), MapResources.Bar);
            LabelType[0x4700].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Dock"), MapResources.Dock);
            LabelType[0x4800].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Camping"), MapResources.Camping);

            LabelType[0x4B00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Hospital"), MapResources.Medicine);

            LabelType[0x5100].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Communication"), MapResources.Communication);

            LabelType[0x5900].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Airport"), MapResources.Airport);
            LabelType[0x5901].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Airport"), MapResources.Airport);
            LabelType[0x5902].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Airport"), MapResources.Airport);
            LabelType[0x5903].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Airport"), MapResources.Airport);
            // Code 0x5904 is the only entry in the 0x59xx run with the heliport icon.
            LabelType[0x5904].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Heliport"), MapResources.Heliport);
            LabelType[0x5905].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Airport"), MapResources.Airport);

            LabelType[0x5A00].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("HighwayPk"), MapResources.HighwayPk);

            // The 0x64xx entries are sparse: only 0x6404, 0x6405, 0x6408, 0x640F and 0x6410 are
            // set.
            LabelType[0x6404].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Church/mosque/etc"), MapResources.Church);
            LabelType[0x6405].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Object"), MapResources.CommonObject);

            LabelType[0x6408].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Hospital"), MapResources.Medicine);

            LabelType[0x640F].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("Post"), MapResources.Post);
            LabelType[0x6410].Set(Color.FromArgb(0, 0, 0), fontIdXXXX80, D.W("School"), MapResources.School);

            // Unlike the other two tables, every line slot is passed through Set here. As a result
            // Exist is 1 for all 256 codes, and an unlisted code is recognisable only by its
            // Roads.DrawNone delegate and its "Noname" description.
            for (int i = 0; i < 0x100; i++)
            {
                if (LinesTypes[i] != null) LinesTypes[i].Dispose();

                LinesTypes[i] = new RenderTypeLine();
                // A new delegate and the shared 10 pt label font are assigned for each slot. The
                // specific codes below then overwrite these values.
                LinesTypes[i].Set(Color.FromArgb(0, 0, 0), new Roads.DrawLine(Roads.DrawNone), fontLabel, "Noname");
            }

            // Overwrites the default for code 0x00 with the DrawRoad routine and the 9 pt font.
            LinesTypes[0x00].Set(Color.Black, new Roads.DrawLine(Roads.DrawRoad), fontIdXXXX50, D.W("Roads - Road"));
            LinesTypes[0x01].Set(Color.Black, new Roads.DrawLine(Roads.DrawMajorHightWay), fontIdXXXX50, D.W("Roads - Major highway"));
            LinesTypes[0x02].Set(Color.Gray, new Roads.DrawLine(Roads.DrawPrincipalHighWay), fontLabel, D.W("Roads - Principal highway"));
            // Code 0x03 is the only road type here with a custom RGB color, and it is drawn as a
            // simple line.
            LinesTypes[0x03].Set(Color.FromArgb(164, 176, 148), new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Other highway road"));
            LinesTypes[0x04].Set(Color.Gray, new Roads.DrawLine(Roads.DrawRoad), fontSchool, D.W("Roads - Arterial road"));

            LinesTypes[0x05].Set(Color.Black, new Roads.DrawLine(Roads.DrawPrincipalHighWay), fontIdXXXX50, D.W("Roads - Collector road"));
            LinesTypes[0x06].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontIdXXXX50, D.W("Roads - Residential street"));
            LinesTypes[0x07].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontIdXXXX50, D.W("Roads - Alleyway"));
            LinesTypes[0x08].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Highway ramp, low-speed"));
            LinesTypes[0x09].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Highway ramp, high-speed"));

            LinesTypes[0x0A].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Unpaved road"));
            LinesTypes[0x0B].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Major highway connector"));
            LinesTypes[0x0C].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Roundabout"));
            LinesTypes[0x0D].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Road"));
            LinesTypes[0x0E].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Road"));

            LinesTypes[0x0F].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontLabel, D.W("Roads - Road"));
            LinesTypes[0x10].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Road"));
            LinesTypes[0x11].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Road"));
            LinesTypes[0x12].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Road"));
            LinesTypes[0x13].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Road"));

            // Code 0x14 is the only line type assigned the DrawRailRoad routine.
            LinesTypes[0x14].Set(Color.Gray, new Roads.DrawLine(Roads.DrawRailRoad), fontDefault, D.W("Roads - Railroad"));
            LinesTypes[0x15].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Shoreline of water body"));
            LinesTypes[0x16].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Walkway"));
            LinesTypes[0x17].Set(Color.Gray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Road"));
            LinesTypes[0x18].Set(Color.FromArgb(142, 204, 240), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Water - Stream"));

            LinesTypes[0x19].Set(Color.FromArgb(204, 153, 0), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Boundaries - Time-zone"));
            LinesTypes[0x1A].Set(Color.FromArgb(0, 0, 0), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Water or rail ferry"));
            LinesTypes[0x1B].Set(Color.FromArgb(0, 0, 0), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Water or rail ferry"));
            // The boundary codes share the DrawElevation routine with the contour codes 0x20 to
            // 0x25, and differ only in color and description.
            LinesTypes[0x1C].Set(Color.FromArgb(0, 0, 0), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Boundaries - State/provincy boundary"));
            LinesTypes[0x1D].Set(Color.FromArgb(203, 203, 150), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Boundaries - Country/parish boundary"));

            LinesTypes[0x1E].Set(Color.FromArgb(0, 0, 0), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Boundaries - International boundary"));
            LinesTypes[0x1F].Set(Color.FromArgb(142, 204, 240), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Water - River"));
            LinesTypes[0x20].Set(Color.FromArgb(182, 120, 36), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Elevation - Minor land contour (1/10)"));
            LinesTypes[0x21].Set(Color.FromArgb(182, 120, 36), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Elevation - Interm. land contour (1/2)"));
            LinesTypes[0x22].Set(Color.FromArgb(163, 213, 133), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Elevation - Major land contour (1/1)"));
            
            LinesTypes[0x23].Set(Color.FromArgb(144, 192, 0), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Elevation - Minor depth contour (1/10)"));
            LinesTypes[0x24].Set(Color.FromArgb(142, 204, 240), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Elevation - Interm. depth contour (1/2)"));
            LinesTypes[0x25].Set(Color.FromArgb(248, 184, 128), new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Elevation - Major depth contour (1/1)"));
            LinesTypes[0x26].Set(Color.FromArgb(142, 204, 240), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Water - Intermittent stream/ditch"));
            LinesTypes[0x27].Set(Color.FromArgb(0, 0, 0), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Man made - Airport runway centerline"));

            LinesTypes[0x28].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Man made - Oil or water pipeline"));
            LinesTypes[0x29].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Man made - Power line"));
            // Codes 0x2A and 0x2B get the same DrawSimpleLine delegate as ordinary lines, whatever
            // their descriptions say.
            LinesTypes[0x2A].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Water - Marine boundary (no line)"));
            LinesTypes[0x2B].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Water - Marine hazard (no line)"));
            // Codes 0x2C to 0x30 are skipped and keep the "Noname" DrawNone default.
            LinesTypes[0x31].Set(Color.FromArgb(142, 204, 240), new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Water - River"));
            
            // Codes 0x32 to 0x37 and 0x39 to 0x3C are not listed, so they also keep the default.
            LinesTypes[0x38].Set(Color.LightGray, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Ditch"));
            LinesTypes[0x3D].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Labels - Directed text, small"));
            LinesTypes[0x3E].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Labels - Directed text"));
            LinesTypes[0x3F].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Transport - Tram line"));
            LinesTypes[0x40].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Transport - Monorail line"));

            LinesTypes[0x41].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Transport - Cable car line"));
            LinesTypes[0x42].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Earth or gravel road"));
            LinesTypes[0x43].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Tunnel"));
            LinesTypes[0x44].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Water - River, thick"));
            // Code 0x45 is the last line type assigned DrawElevation.
            LinesTypes[0x45].Set(Color.Black, new Roads.DrawLine(Roads.DrawElevation), fontDefault, D.W("Boundaries - City district boundary"));

            LinesTypes[0x46].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Man made - Fence"));
            LinesTypes[0x47].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Planned route"));
            LinesTypes[0x48].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Forest firebreak"));
            // Code 0x49 is the highest line code configured, so codes 0x4A through 0xFF keep the
            // "Noname" DrawNone default.
            LinesTypes[0x49].Set(Color.Black, new Roads.DrawLine(Roads.DrawSimpleLine), fontDefault, D.W("Roads - Traffic lane"));


        }
    }
}
