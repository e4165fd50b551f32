// Stand-in for Xceed's IntegerUpDown from Extended.Wpf.Toolkit, which the NuGet registry here
// does not serve: a plain TextBox holding a whole number, with only the members ArtView uses.
using System;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A box for a whole number, read from and written to its text.
    /// </summary>
    public class IntegerUpDown : TextBox
    {
        /// <summary>
        /// Smallest number the box gives.
        /// </summary>
        public int Minimum { get; set; } = int.MinValue;

        /// <summary>
        /// Largest number the box gives.
        /// </summary>
        public int Maximum { get; set; } = int.MaxValue;

        /// <summary>
        /// The typed number kept within Minimum and Maximum; null while the box is empty or holds
        /// no whole number.
        /// </summary>
        public int? Value
        {
            get
            {
                int value;
                if (!int.TryParse(Text, out value))
                    return null;
                return Math.Max(Minimum, Math.Min(Maximum, value));
            }
            set { Text = value == null ? string.Empty : value.Value.ToString(); }
        }
    }
}
