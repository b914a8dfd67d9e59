// Stands in for the maker's TBKMath library (not to be had): only the members the program calls.
namespace TBKMath
{
    /// <summary>
    /// A named sequence of monomers, e.g. a translated protein.
    /// </summary>
    public class Polymer
    {
        public string Name;
        public string Sequence;
    }
}
