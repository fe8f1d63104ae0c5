/*
 * Binding converters for WPF, each exposed as one shared static Instance. They turn colour text
 * into a Color, a lock flag into a padlock glyph, and any value into a transparent row background.
 * A multi-binding converter highlights a row when its item is the same object as the active layer.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CncController.Controls
{
    // ── 文字色 → Color ──────────────────────────────────────────
    public sealed class HexColorConverter : IValueConverter
    {
        public static readonly HexColorConverter Instance = new();

        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // A null value uses the default hex string. Text the parser rejects throws, and the
            // catch returns CornflowerBlue instead of failing the binding.
            try
            {
                string? s = value?.ToString() ?? "#89B4FA";
                return (Color)ColorConverter.ConvertFromString(s)!;
            }
            catch { return Colors.CornflowerBlue; }
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => value?.ToString() ?? "#89B4FA";
    }

    // ── Lock → アイコン文字 ──────────────────────────────────────
    public sealed class LockIconConverter : IValueConverter
    {
        public static readonly LockIconConverter Instance = new();

        /// <summary>
        /// Only a boxed bool true matches. Null, false or any other type shows the open padlock.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? "🔒" : "🔓";

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => false;
    }

    // ── 行背景（常に透明）───────────────────────────────────────
    public sealed class LayerRowBgConverter : IValueConverter
    {
        public static readonly LayerRowBgConverter Instance = new();

        public object Convert(object value, Type t, object p, CultureInfo c)
            => Brushes.Transparent;

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => string.Empty;
    }

    // ── アクティブレイヤー → 行背景 ─────────────────────────────
    public sealed class ActiveLayerBgConverter : IMultiValueConverter
    {
        public static readonly ActiveLayerBgConverter Instance = new();
        private static readonly Brush ActiveBrush = new SolidColorBrush(
            Color.FromRgb(0x58, 0x5B, 0x70));

        /// <summary>
        /// Freezing makes the single shared brush immutable, so every row and thread can use it.
        /// </summary>
        static ActiveLayerBgConverter()
        {
            ActiveBrush.Freeze();
        }

        /// <summary>
        /// The object == test is reference equality. The null check keeps two unset bindings from
        /// highlighting a row.
        /// </summary>
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // values[0] = this layer, values[1] = ActiveLayer
            if (values.Length >= 2 && values[0] != null && values[0] == values[1])
                return ActiveBrush;
            return Brushes.Transparent;
        }

        public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
