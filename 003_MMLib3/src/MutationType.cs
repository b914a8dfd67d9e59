/*
 * Three mutation kinds, numbered 0 to 2 in order.
 */
using System.Runtime.CompilerServices;

namespace MMLib3
{
    public enum MutationType
    {
        Substitution,
        Insertion,
        Deletion
    }
}
