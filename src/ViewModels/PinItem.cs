using System.ComponentModel;
using System.Windows;
using CncController.Services;

namespace CncController.ViewModels
{
    /// <summary>
    /// A selectable I/O pin with a human-readable display name.
    /// </summary>
    public sealed class PinItem
    {
        /// <summary>
        /// Bit position of the pin as given by the caller; no range is enforced here.
        /// </summary>
        public int BitIndex { get; }
        public string DisplayName { get; }

        public PinItem(int bitIndex, string displayName)
        {
            BitIndex = bitIndex;
            DisplayName = displayName;
        }

        /// <summary>
        /// Lets list controls show the display name when they bind the item without a template.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
