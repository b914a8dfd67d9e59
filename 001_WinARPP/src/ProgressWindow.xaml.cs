using System.Windows;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml: holds a parallel run's progress indicator in
    /// canvas and its closing message in textBox1.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }
    }
}
