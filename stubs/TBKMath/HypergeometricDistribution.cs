// Stands in for the maker's TBKMath library (not to be had): the program only constructs it and calls nothing on it.
namespace TBKMath
{
    public class HypergeometricDistribution
    {
    }
}
