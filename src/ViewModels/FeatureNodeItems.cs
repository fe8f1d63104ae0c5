/*
 * Wraps a FeatureNode's data for binding: named parameters, per-edge overrides with optional
 * profile formulas, and a history-tree entry. The two editable wrappers write straight into the
 * node's dictionaries, raise their own change notices, then call the supplied callback.
 * FeatureItem only reads the node, so its display properties stay stale until Refresh is called.
 */
using System;
using System.Linq;
using CncController.Models.Cad3D.Features;

namespace CncController.ViewModels
{
    /// <summary>مقدار یک پارامتر نام‌دار روی نود feature.</summary>
    public sealed class FeatureParamItem : BaseViewModel
    {
        private readonly FeatureNode _node;
        private readonly Action _changed;
        public string Name { get; }
        public FeatureParamItem(FeatureNode node, string name, Action changed)
        { _node = node; Name = name; _changed = changed; }
        public double Value
        {
            get => _node.P(Name, 0);
            set
            {
                // Changes smaller than 1e-12 are ignored, so rebinding an unchanged value does not
                // fire the callback.
                if (Math.Abs(_node.P(Name, 0) - value) < 1e-12) return;
                _node.Params[Name] = value; OnPropertyChanged(nameof(Value)); _changed();
            }
        }
    }

    /// <summary>مقدار پارامتر برای یک لبه (override روی مقدار سراسری)، به‌همراه نمایهٔ اختیاری برای Fillet.</summary>
    public sealed class EdgeValueItem : BaseViewModel
    {
        private readonly FeatureNode _node;
        private readonly string _key;
        private readonly Action _changed;
        public int Edge { get; }
        public string Label => $"#{Edge}";
        public EdgeValueItem(FeatureNode node, string key, int edge, Action changed)
        { _node = node; _key = key; Edge = edge; _changed = changed; }
        public double Value
        {
            // Edges with no override show the global parameter, which defaults to 1 when the key
            // is missing.
            get => _node.EdgeValues.TryGetValue(Edge, out var v) ? v : _node.P(_key, 1);
            set
            {
                // Compares against the effective value, so re-entering the shown global value does
                // nothing.
                if (Math.Abs(Value - value) < 1e-12) return;
                // همان مقدار سراسری → بازگشت به پیش‌فرض (دیگر override نداریم)
                if (value <= 0 || Math.Abs(value - _node.P(_key, 1)) < 1e-12) _node.EdgeValues.Remove(Edge);
                else _node.EdgeValues[Edge] = value;
                OnPropertyChanged(nameof(Value)); _changed();
            }
        }

        /// <summary>گرد با پروفایل نمایه‌ای فقط در حالت Fillet معنا دارد.</summary>
        public bool SupportsProfile => _node.Type == FeatureType.Fillet;
        /// <summary>پروفایل تعریف‌شده؟ → مقدار دستی غیرفعال می‌شود.</summary>
        public bool HasProfile => FeatureNode.ParseProfile(Profile) != null;
        /// <summary>
        /// The manual value is disabled whenever the stored text parses as a profile, not merely
        /// when text is present.
        /// </summary>
        public bool ValueEnabled => !HasProfile;

        /// <summary>فرمول نمایهٔ دلخواه برای این لبه. خالی → نمایه حذف می‌شود.</summary>
        public string Profile
        {
            get => _node.EdgeProfiles.TryGetValue(Edge, out var s) ? s : string.Empty;
            set
            {
                // Checked before trimming, so text differing only in outer spaces still rewrites
                // the entry.
                if (Profile == value) return;
                if (string.IsNullOrWhiteSpace(value)) _node.EdgeProfiles.Remove(Edge);
                else _node.EdgeProfiles[Edge] = value.Trim();
                OnPropertyChanged(nameof(Profile));
                // HasProfile and ValueEnabled are derived from Profile and have no notices of
                // their own, so they are raised here.
                OnPropertyChanged(nameof(HasProfile));
                OnPropertyChanged(nameof(ValueEnabled));
                _changed();
            }
        }
    }

    /// <summary>آیتم یک feature در درخت تاریخچه — نمایش نام/غیرفعال‌بودن + هشدار خطا.</summary>
    public sealed class FeatureItem : BaseViewModel
    {
        private bool _isChecked;
        public FeatureNode Node { get; }
        public FeatureItem(FeatureNode node) => Node = node;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
        public string Name
        {
            get => Node.Name;
            // Display embeds the name, so it is raised too.
            set { if (Node.Name == value) return; Node.Name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(Display)); }
        }
        public string TypeName => Node.Type.ToString();
        public bool IsSuppressed => Node.IsSuppressed;
        public bool HasError => Node.Error != null;
        public string Error => Node.Error;
        public string Display => (Node.IsSuppressed ? "⊘ " : "") + Node.Name + (Node.Error != null ? " ⚠" : "");
        /// <summary>
        /// When the node has an error, the tooltip shows only the error text and no parameter list.
        /// </summary>
        public string Tooltip => Node.Error ?? $"{Node.Type}  ·  " + string.Join("  ", Node.Params.Select(kv =>
            $"{kv.Key}={kv.Value:0.###}"));
        /// <summary>
        /// Raises every node-derived property, since these getters read the node directly and
        /// cannot notify on their own.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(IsSuppressed)); OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(Error)); OnPropertyChanged(nameof(Display)); OnPropertyChanged(nameof(Tooltip));
        }
    }
}
