/*
 * Internal enum of four coding schemes, Pure, Byte, Char and PMF, numbered 0 to 3.
 */
namespace TestLib
{
    internal enum CodingScheme
    {
        Pure,
        Byte,
        Char,
        PMF    
    }
}
