/*
 * Gathers values shared across the program: specs, paper sizes, file naming patterns, the temp
 * folder and limits. Several members are mutable static fields rather than constants, such as the
 * screen scale factors and the temp path, so any code may change them at run time.
 */
using _IXDEZA.Print;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace _IXDEZA
{
    public static class ConstValues
    {
        public const string JalrorioLink = "https://www.idphoto.example";

        internal const int DefaultTimeOut = 30000;
        /// <summary>
        /// The 295×413 pixel size of the 25×33 mm spec works out to about 300 dpi, which matches
        /// DefaultDpi.
        /// </summary>
        public static Dictionary<int, Spec> FrequentlyUsedSpecs = new Dictionary<int, Spec>()
        {
            { 1, new Spec(){ Name= "一寸", MmWidth= 25, MmHeight= 33, PixelWidth= 295, PixelHeight= 413 } }
        };
        internal static int MaxRetryTimes = 1;

        public const int StaticBasicSpecNum = 5;
        public const int BasicSpecCount = 8;
        public const int DefaultJpgQuality = 100;
        public const int MaxUploadImageSize = 2000;

        /// <summary>
        /// At 300 dpi the 152×102 mm sheet gives 152/25.4×300 ≈ 1795 by 102/25.4×300 ≈ 1205 pixels,
        /// the two numbers passed here.
        /// </summary>
        public static readonly PaperSpec SixInchPaper300Dpi = new PaperSpec(1795, 1205, 300);
        public static double SixInchPaperMmWidth = 152.0;
        public static double SixInchPaperMmHeight = 102.0;

        public const int DefaultDpi = 300;
        public static string TempPath = Path.Combine(Path.GetTempPath(), "IXDEZA");
        public const string OrgCutImageName = "原图抠图.png";
        /// <summary>
        /// Each of these file name patterns takes two format arguments, {0} and {1}.
        /// </summary>
        public const string LargeIDPhotoName = "{0}-{1}-原始尺寸.jpg";
        public const string ActualIDphotoName = "{0}-{1}.jpg";
        public const string CompositionedidPhotoName = "{0}-{1}-排版.jpg";

        internal static string DnpIvtCode = "654654-";
        internal static string IxvonoIvtCode = "654654";

        public static List<string> SupportedFileExtensions = new List<string>() { ".jpg", ".jpeg", ".png", ".bmp" };

        public static double ScreenScaleX = 1.0;
        public static double ScreenScaleY = 1.0;
    }
}
