/*
 * Collects a V gene, a J gene and a CDR3 length from the dialog's inputs into a new Clan, then
 * sets a true dialog result and closes, so the caller reads the public Clan field afterwards.
 */
using System.Windows;
using ARPPLib;
using TBKMath;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for ClanRetrieveDialog.xaml
    /// </summary>
    public partial class ClanRetrieveDialog : Window
    {
        public Clan Clan;

        public ClanRetrieveDialog()
        {
            InitializeComponent();
        }
        private void continueButtonClick(object sender, RoutedEventArgs e)
        {
            this.Clan = new Clan();
            Clan.VGene = VBox.Text;
            Clan.JGene = JBox.Text;
            Clan.CDR3Length = cdr3LengthButton.AsInt(0);
            DialogResult = true;
            this.Close();
        }
    }
}
