/*
 * Enumerates gene features; without explicit values, members number from 0 (First) upward in
 * declared order.
 */
using System.Runtime.CompilerServices;

namespace MMLib3
{
    public enum GeneFeatures
    {
        First,
        Cys1Start,
        Cys2Start,
        JInvStart,
        CDR1Start,
        FR2Start,
        CDR2Start,
        FR3Start,
        CDR3Start,
        FR4Start,
        Last,
        FirstMatch,
        LastMatch,
        ScoreExtensionRight,
        ScoreExtensionLeft
    }
}
