using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RallaRio
{
    /// <summary>
    /// This class encapsulates the control instances for each secondary progress indicator,
    /// i.e., a thread-specific canvas for drawing primatives, a progressbar to indicate the
    /// number of records that have been processed, and the two textboxes to display the data
    /// set size and thread ID.
    /// </summary>
    public partial class ProgressBarWithTextBox : UserControl
    {
        private Canvas parent;    // reference (singleton) for the parent instance
        private double position;   // number pixels from top of the parent

        public ProgressBarWithTextBox(Canvas parent,double position)
        {
            this.InitializeComponent();
             
            this.canvas.Height = 30;
            this.canvas.Width = 300;

            this.parent = parent;
            // The canvas is taken out of this control and placed on the parent canvas, so the bar
            // appears on the shared display and this control itself is never shown.
            this.RemoveLogicalChild(this.canvas);
            parent.Children.Add(this.canvas);
            // position is measured in pixels from the top of the parent canvas.
            Canvas.SetTop(this.canvas, position);
            Canvas.SetLeft(this.canvas, 0);

            this.position = position;
        }       
    }
}
