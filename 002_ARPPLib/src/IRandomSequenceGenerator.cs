/*
 * Source of random sequence strings, one string for each call to Next.
 */
namespace ARPPLib
{
    public interface IRandomSequenceGenerator
    {
        string Next();
    }
}
