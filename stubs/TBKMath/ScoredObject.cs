// Stands in for the maker's TBKMath library, which is not to be had: only the members the program calls.
namespace TBKMath
{
    /// <summary>
    /// An item with its score, as kept by ScoreKeeper.
    /// </summary>
    public class ScoredObject<T>
    {
        public T Item;
        public double Score;
    }
}
