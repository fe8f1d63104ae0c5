/*
 * A view model that wraps one QuickButton model for the UI. It copies the model's name, code,
 * image path, lathe tool number and colour into fields. Each setter raises change notices for the
 * computed properties that read that field. The label, tooltip, accent brush and image are derived
 * from the fields again on every read. Clicks run two commands that call back into the owner with
 * the button's index, and ToModel copies the current fields back out.
 */
using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CncController.Hardware;
using CncController.Localization;
using CncController.Models;
using CncController.Models.Cam;
using CncController.Services;
using Microsoft.Win32;

namespace CncController.ViewModels
{
    // ----------------------------------------------------------------------
    /// <summary>
    /// Gyorsgomb nézetmodell: <see cref="Name"/> (a gomb saját neve) és
    /// <see cref="Code"/> (NC-kód szöveg). Bal-kattintás: <see cref="ExecuteCommand"/>;
    /// jobb-kattintás: <see cref="EditCommand"/>.
    /// </summary>
    public sealed class QuickButtonItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Zero-based position, fixed for the object's lifetime; it is what both callbacks receive
        /// and what the "Qn" labels are numbered from.
        /// </summary>
        private readonly int _index;
        private readonly Action<int> _executeAction;
        private readonly Action<int> _editAction;
        private int _latheToolNumber;

        private string _name = "";
        private string _code = "";
        private string _imagePath = "";
        private string _color = "";

        /// <summary>
        /// A null image path or colour becomes an empty string, so later blank checks and ToModel
        /// see "" rather than null; name and code are copied as given.
        /// </summary>
        public QuickButtonItemViewModel(int index, QuickButton model, Action<int> executeAction, Action<int> editAction)
        {
            _index         = index;
            _executeAction = executeAction;
            _editAction    = editAction;
            _name          = model.Name;
            _code          = model.Code;
            _imagePath     = model.ImagePath ?? "";
            _latheToolNumber = model.LatheToolNumber;
            _color         = model.Color ?? "";
            ExecuteCommand = new RelayCommand(Execute);
            EditCommand    = new RelayCommand(Edit);
        }

        /// <summary>Zero-based button index.</summary>
        public int Index => _index;

        public string Name
        {
            // A blank name falls back to the 1-based label, e.g. index 2 shows "Q3", while _name
            // itself stays blank, so ToModel still writes it out empty.
            get => string.IsNullOrWhiteSpace(_name) ? $"Q{_index + 1}" : _name;
            // Tooltip and DisplayName both read the name, so both are re-notified only when the
            // value actually changed.
            set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(Tooltip)); OnPropertyChanged(nameof(DisplayName)); } }
        }

        /// <summary>Mindig "Qn", opcionálisan a névvel — a "Qn" előtag nem duplázódik.</summary>
        public string DisplayName
        {
            get
            {
                string qn = $"Q{_index + 1}";
                var raw = (_name ?? string.Empty).Trim();
                // For index 0, a name of "" or "q1" gives "Q1", "Q1 Home" is kept as is, and
                // "Home" becomes "Q1 Home".
                if (raw.Length == 0 || raw.Equals(qn, StringComparison.OrdinalIgnoreCase))
                    return qn;
                if (raw.StartsWith(qn + " ", StringComparison.OrdinalIgnoreCase))
                    return raw;
                return qn + " " + raw;
            }
        }

        public string Code
        {
            get => _code;
            set
            {
                // HasCode and Tooltip are computed from the code, so the view re-reads them only
                // after a real change.
                if (SetProperty(ref _code, value))
                {
                    OnPropertyChanged(nameof(HasCode));
                    OnPropertyChanged(nameof(Tooltip));
                }
            }
        }

        public bool HasCode => !string.IsNullOrWhiteSpace(_code);

        public string ImagePath
        {
            get => _imagePath;
            set
            {
                // ButtonImage is rebuilt on every read, so this notification is what makes the
                // view load the new file.
                if (SetProperty(ref _imagePath, value))
                {
                    OnPropertyChanged(nameof(ButtonImage));
                    OnPropertyChanged(nameof(HasImage));
                }
            }
        }

        /// <summary>Esztergaszerszám száma (<c>ToolLibrary.LatheTools.Number</c>) a miniatűr-renderhez; 0 = nincs.</summary>
        public int LatheToolNumber
        {
            get => _latheToolNumber;
            set
            {
                if (SetProperty(ref _latheToolNumber, value))
                {
                    OnPropertyChanged(nameof(ButtonImage));
                    OnPropertyChanged(nameof(HasImage));
                }
            }
        }

        /// <summary>
        /// This evaluates ButtonImage, so each read decodes the file or renders the thumbnail
        /// again.
        /// </summary>
        public bool HasImage => ButtonImage != null;

        /// <summary>
        /// A gomb kiemelő színe (#RRGGBB vagy #AARRGGBB); üres = nincs accent.
        /// </summary>
        public string Color
        {
            get => _color;
            set
            {
                // Null is stored as "", so HasColor and ToModel never see null.
                if (SetProperty(ref _color, value ?? ""))
                {
                    OnPropertyChanged(nameof(HasColor));
                    OnPropertyChanged(nameof(AccentBrush));
                }
            }
        }

        public bool HasColor => TryParseColor(_color, out _);

        public Brush AccentBrush
        {
            get
            {
                // An empty or unparseable colour string gives no brush, so the accent is simply
                // absent.
                if (!TryParseColor(_color, out var c))
                    return null;
                var b = new SolidColorBrush(c);
                // A frozen brush is immutable and can be used from any thread.
                b.Freeze();
                return b;
            }
        }

        private static bool TryParseColor(string s, out System.Windows.Media.Color c)
        {
            c = default;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            try
            {
                // ColorConverter accepts the hex forms and also named colours; any parse failure
                // throws, is caught, and is reported as false.
                c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s.Trim());
                return true;
            }
            catch
            {
                return false;
            }
        }

        public ImageSource ButtonImage
        {
            get
            {
                try
                {
                    // Custom image file wins over the synthesized thumbnail.
                    if (!string.IsNullOrWhiteSpace(_imagePath) && File.Exists(_imagePath))
                    {
                        var bi = new System.Windows.Media.Imaging.BitmapImage();
                        bi.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the file is not kept open
                        // after the image is built.
                        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bi.UriSource = new Uri(_imagePath);
                        // The file is decoded at 48 pixels high to save memory, and the width
                        // follows the aspect ratio.
                        bi.DecodePixelHeight = 48;
                        bi.EndInit();
                        bi.Freeze();
                        return bi;
                    }

                    // Lathe tool thumbnail: pull the matching tool out of the
                    // shared library and render it.
                    if (_latheToolNumber > 0)
                    {
                        // The first tool with a matching number is used; if there is none,
                        // execution falls through to null.
                        var tool = CncController.Models.Cam.ToolLibrary.Instance.LatheTools
                            .FirstOrDefault(t => t.Number == _latheToolNumber);
                        if (tool != null)
                            return CncController.Controls.LatheToolThumbnail.Render(tool, 44);
                    }
                }
                catch { /* fallthrough — null = no image */ }
                // Reached when there is no usable image file, no tool number or no matching tool,
                // or when loading or rendering threw.
                return null;
            }
        }

        public string Tooltip =>
            string.IsNullOrWhiteSpace(_code)
                ? Loc.Format("Cs_NJobbklikkSzerkesztes", Name)
                : Loc.Format("Cs_NnNnJobbklikkSzerkesztes", Name, string.Join("\n", _code.Split('\n').Take(3)) + (_code.Split('\n').Length > 3 ? "\n..." : ""));

        /// <summary>Bal-kattintás — a kód elküldése.</summary>
        public System.Windows.Input.ICommand ExecuteCommand { get; }

        /// <summary>Jobb-kattintás — az editor ablak megnyitása.</summary>
        public System.Windows.Input.ICommand EditCommand { get; }

        /// <summary>
        /// Both commands only forward the index, and the owner decides what executing and editing
        /// do.
        /// </summary>
        private void Execute() => _executeAction(_index);
        private void Edit()    => _editAction(_index);

        /// <summary>A pillanatnyi állapot modellként.</summary>
        public QuickButton ToModel() => new QuickButton { Name = _name, Code = _code, ImagePath = _imagePath, LatheToolNumber = _latheToolNumber, Color = _color };
    }
}
