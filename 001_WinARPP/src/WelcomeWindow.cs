/*
 * Shows a fixed welcome message at startup and, when the proceed button is clicked, closes with
 * the checkbox state as its dialog result. On load it clears the system-menu style bit on the
 * native window through user32, which removes the title-bar close button and window menu.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for WelcomeWindow.xaml
    /// </summary>
    public partial class WelcomeWindow : Window
    {
        #region constants

        private const int GWL_STYLE = -16;

        private const int WS_SYSMENU = 0x80000;

        #endregion constants

        #region extern functions

        [DllImport("user32.dll", SetLastError = true)]

        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]

        private static extern int SetWindowLong(

         IntPtr hWnd, int nIndex, int dwNewLong);

        #endregion extern functions

        public bool ShowAtStartUp = new bool();

        public WelcomeWindow()
        {
            InitializeComponent();
            textBlock1.Text = @"Welcome to Cloanalyst!

To get brief run-time help, place your cursor over any text box or button.

Output files will be found in a folder named 'Cloanalyst' in your MyDocuments directory, created the first time you run an analysis.

To report bugs and other issues, please send email detailing the problem to support@mail.example.";
        }

        private void proceedButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so .Value throws if the checkbox is in the
            // indeterminate state.
            this.DialogResult = checkBox1.IsChecked.Value;
            this.Close();
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;

            // Reads the current style, masks out WS_SYSMENU with AND NOT and writes the result
            // back, so all other style bits are kept.
            SetWindowLong(windowHandle, GWL_STYLE,

             GetWindowLong(windowHandle, GWL_STYLE) & ~WS_SYSMENU);
        }
    }
}
