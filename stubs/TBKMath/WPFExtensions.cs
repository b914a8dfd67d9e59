// Stands in for the maker's TBKMath library (not to be had): only the members the program calls.
using System.Windows.Controls;

namespace TBKMath
{
    public static class WPFExtensions
    {
        /// <summary>
        /// The number typed in the box, or defaultValue when the text is not a number.
        /// </summary>
        public static double AsDouble(this TextBox box, double defaultValue)
        {
            double value;
            return double.TryParse(box.Text, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The integer typed in the box, or defaultValue when the text is not an integer.
        /// </summary>
        public static int AsInt(this TextBox box, int defaultValue)
        {
            int value;
            return int.TryParse(box.Text, out value) ? value : defaultValue;
        }
    }
}
