/*
 * Collects one clone's V gene, J gene, CDR3 text and mutation frequency in a window. OK fills a
 * new CloneSequenceInfo from the boxes, and Cancel sets Canceled. The caller reads Canceled and
 * CloneSeqInfo once the window has closed.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MMLib3;

namespace WinARPP
{
    public partial class CloneSigDialog : Window
    {
        public bool Canceled;
        public ARPPLib.CloneSequenceInfo CloneSeqInfo;
        public double defaultMutationFrequency = 0.05;

        public CloneSigDialog()
        {
            InitializeComponent();
            mutationFrequencyBox.Text = defaultMutationFrequency.ToString();
        }
        private void textBox3_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Shows the CDR3 length in characters as the user types.
            textBox4.Text = textBox3.Text.Length.ToString();
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Canceled = true;
            this.CloneSeqInfo.VGene = "";
            this.CloneSeqInfo.JGene = "";
            CloneSeqInfo.CDR3 = null;
            Close();
        }
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Each OK press makes a fresh object, so an earlier one the caller holds is left
            // unchanged.
            CloneSeqInfo = new ARPPLib.CloneSequenceInfo();
            Canceled = false;
            this.CloneSeqInfo.VGene = textBox1.Text;
            this.CloneSeqInfo.JGene = textBox2.Text;
            // Text that fails to parse, such as "abc", falls back to defaultMutationFrequency
            // (0.05).
            if (!double.TryParse(mutationFrequencyBox.Text, out this.CloneSeqInfo.Mu)) { this.CloneSeqInfo.Mu = defaultMutationFrequency; }
            // Each CDR3 character is turned into a per-position vector by Converter.ToPMFs.
            this.CloneSeqInfo.CDR3 = new Polynucleotide<double[]>("CDR3", Converter.ToPMFs(textBox3.Text.ToArray()));

            /* return a cloneseqinfo and if canceled=true, clone analysis will be interrupted */
            Close();
        }
    }
}
