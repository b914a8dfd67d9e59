/*
 * Plain value type that bundles two string identifiers with four integer identifiers and holds no
 * logic.
 */
namespace WinARPP
{
    public struct PairAnnotation
    {
        public string HID;
        public string LID;
        public int HCloneID;
        public int LCloneID;
        public int SemicloneID;
        public int SupercloneID;
    }
}
