/*
 * A bindable model of one size spec: a name, id, size in millimetres and pixels, file-size limits,
 * DPI and a list of background colours. Each notifying setter raises PropertyChanged with its own
 * property name, so bound views refresh when any of those values is replaced. The JObject
 * constructor maps fixed snake_case keys onto these properties, turning missing or empty values
 * into defaults. FromJArrayResponse applies that constructor to every element of an array and
 * gathers the results into a SpecCollection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace _IXDEZA
{
    public class Spec : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the full text of the source object when built from JSON, and stays null after the
        /// parameterless constructor.
        /// </summary>
        public string Json { get; private set; }

        #region Properties
        private int id;
        public int ID {
            get { return id; }
            set
            {
                id = value;
                // Raised on every assignment, even when the new value equals the old one.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ID"));
            }
        }

        private string name;
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name"));
            }
        }

        private int mmWidth;
        public int MmWidth
        {
            get { return mmWidth; }
            set
            {
                mmWidth = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MmWidth"));
            }
        }

        private int mmHeight;
        public int MmHeight
        {
            get { return mmHeight; }
            set
            {
                mmHeight = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MmHeight"));
            }
        }

        private int pixelWidth;
        public int PixelWidth
        {
            get { return pixelWidth; }
            set
            {
                pixelWidth = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PixelWidth"));
            }
        }

        private int pixelHeight;
        public int PixelHeight
        {
            get { return pixelHeight; }
            set
            {
                pixelHeight = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PixelHeight"));
            }
        }

        /// <summary>
        /// Plain auto-property with no notification; only the JSON constructor keeps it in step
        /// with MaxFileSize, so setting it later leaves MaxFileSize unchanged.
        /// </summary>
        public int MaxFileSizeByte { get; set; }
        private double maxFileSize;
        public double MaxFileSize
        {
            get { return maxFileSize; }
            set
            {
                maxFileSize = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MaxFileSize"));
            }
        }

        /// <summary>
        /// Same rule as MaxFileSizeByte: setting it later does not update MinFileSize.
        /// </summary>
        public int MinFileSizeByte { get; set; }
        private double minFileSize;
        public double MinFileSize
        {
            get { return minFileSize; }
            set
            {
                minFileSize = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MinFileSize"));
            }
        }

        /// <summary>
        /// Created at field initialisation so the JSON constructor can add to it directly. Adding
        /// items raises the collection's own change events, not this class's PropertyChanged.
        /// </summary>
        private ObservableCollection<BackgroundColor> backgroundColors = new ObservableCollection<BackgroundColor>();
        public ObservableCollection<BackgroundColor> BackGroundColors
        {
            get { return backgroundColors; }
            set
            {
                backgroundColors = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BackGroundColors"));
            }
        }

        private int dpi;
        public int DPI
        {
            get { return dpi; }
            set
            {
                dpi = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DPI"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Constructors

        public Spec()
        {
        }

        /// <summary>
        /// Every key is read as text through ?.ToString, so a missing key yields null and maps to
        /// 0. Text that is not a whole decimal number, such as "12.5", makes Convert.ToInt32 throw
        /// a FormatException.
        /// </summary>
        public Spec(JObject jObject)
        {
            // Captures the whole object before any field is parsed.
            Json = jObject.ToString();
            var _ID = jObject["spec_id"]?.ToString();
            var _MmWidth = jObject["width_mm"]?.ToString();
            var _MmHeight = jObject["height_mm"]?.ToString();
            var _PixelWidth = jObject["width_px"]?.ToString();
            var _PixelHeight = jObject["height_px"]?.ToString();
            var _MaxFileSize = jObject["file_size_max"]?.ToString();
            var _MinFileSize = jObject["file_size_min"]?.ToString();
            var _DPI = jObject["ppi"]?.ToString();
            // Name stays null when the name key is absent.
            Name = jObject["name"]?.ToString();
            ID = string.IsNullOrEmpty(_ID) ? 0 : Convert.ToInt32(_ID);
            MmWidth = string.IsNullOrEmpty(_MmWidth) ? 0 : Convert.ToInt32(_MmWidth);
            MmHeight = string.IsNullOrEmpty(_MmHeight) ? 0 : Convert.ToInt32(_MmHeight);
            PixelWidth = string.IsNullOrEmpty(_PixelWidth) ? 0 : Convert.ToInt32(_PixelWidth);
            PixelHeight = string.IsNullOrEmpty(_PixelHeight) ? 0 : Convert.ToInt32(_PixelHeight);
            MaxFileSizeByte = string.IsNullOrEmpty(_MaxFileSize) ? 0 : Convert.ToInt32(_MaxFileSize);
            MinFileSizeByte = string.IsNullOrEmpty(_MinFileSize) ? 0 : Convert.ToInt32(_MinFileSize);
            // Integer division happens before the result becomes a double, so 30000 bytes gives
            // 29, not 29.3.
            MaxFileSize = MaxFileSizeByte/1024;
            MinFileSize = MinFileSizeByte / 1024;
            // A missing ppi falls back to ConstValues.DefaultDpi rather than 0.
            DPI = string.IsNullOrEmpty(_DPI) ? ConstValues.DefaultDpi : Convert.ToInt32(_DPI);
            // The value is written back to text and parsed again. Only an array works here: object
            // text deserialises to a JObject, and the cast to JArray then throws.
            var jsonArrBackgroundColors = jObject["background_color"]?.ToString();
            if (!string.IsNullOrEmpty(jsonArrBackgroundColors))
            {
                var jaBackgroundColor =
                    (JArray)JsonConvert.DeserializeObject(jsonArrBackgroundColors);
                if (jaBackgroundColor != null && jaBackgroundColor.Count > 0)
                {
                    foreach (var bc in jaBackgroundColor)
                    {
                        // Each element must be a JSON object, otherwise the cast throws.
                        var jbc = (JObject)bc;
                        var startColor = jbc["start_color"]?.ToString();
                        // The end colour is read from the enc_color key exactly as spelled.
                        var endColor = jbc["enc_color"]?.ToString();
                        var colorName = jbc["color_name"]?.ToString();
                        // Colours are parsed as decimal integer text, so hex text such as
                        // "#FFFFFF" throws. A missing or empty colour uses the fixed value
                        // 16777215.
                        var sc = string.IsNullOrEmpty(startColor) ? (16777215) : Convert.ToInt32(startColor);
                        var ec = string.IsNullOrEmpty(endColor) ? (16777215) : Convert.ToInt32(endColor);
                        // colorName may be null when the key is absent.
                        backgroundColors.Add(new BackgroundColor(sc,ec,colorName));
                    }
                   
                }
            }
        }

        /// <summary>
        /// A null array gives an empty collection. maxCount is the collection's capacity, so the
        /// elements past it are ignored; -1 selects the parameterless constructor.
        /// </summary>
        public static SpecCollection FromJArrayResponse(JArray ja, int maxCount = -1)
        {
            if (ja == null)
            {
                return new SpecCollection();
            }
            var result =
                maxCount == -1 ? new SpecCollection() : new SpecCollection(maxCount);
            // Each element goes through the JObject constructor. A non-object element, or any
            // element whose fields fail to parse, throws, and no collection is returned.
            foreach (var jToken in ja)
            {
                var retJobj = (JObject)jToken;
                result.Add(new Spec(retJobj));
            }
            return result;
        }
        #endregion
    }
}
