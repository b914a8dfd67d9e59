/*
 * Defines keys for grouping rearranged sequences. ClanType compares by V gene, J gene and CDR3
 * length. SemiClone pairs a heavy-chain clone id with a light-chain clone id and supplies a
 * comparer for hashed collections. MixedClone tests whether a pairing shares either chain id with
 * the ids it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MMLib3;

namespace WinARPP
{
    ///<summary>
    /// Clan ==  Clonal and chain type
    /// </summary>
    public struct ClanType : IEquatable<ClanType>
    {
        public string VGene;
        public string JGene;

        public int CDR3Length;

        public override int GetHashCode()
        {

            // XOR of the three field hashes keeps equal values hashing alike, since Equals
            // compares the same three fields; a null VGene or JGene throws NullReferenceException
            // here.
            return VGene.GetHashCode() ^ JGene.GetHashCode() ^ CDR3Length.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // Null is unequal; any other object is unboxed as ClanType, so an argument of another
            // type throws InvalidCastException instead of returning false.
            if (obj == null)
            {
                return false;
            }
            else return this.Equals((ClanType)obj);
        }
        public bool Equals(ClanType mk)
        {
            return ((this.CDR3Length == mk.CDR3Length) &&
            (this.VGene == mk.VGene) &&
            (this.JGene == mk.JGene));
        }
    }

    public class SemiClone
    {
        public int HeavyChainCloneID;
        public int LightChainCloneID;
        public SemiClone(int heavyChainID, int lightChainID)
        {
            this.HeavyChainCloneID = heavyChainID;
            this.LightChainCloneID = lightChainID;
        }
        public class EqualityComparer : IEqualityComparer<SemiClone>
        {
            public bool Equals(SemiClone p1, SemiClone p2)
            {
                return p1.HeavyChainCloneID == p2.HeavyChainCloneID &&
                  p1.LightChainCloneID == p2.LightChainCloneID;
            }
            public int GetHashCode(SemiClone p)
            {
                // XOR makes the hash symmetric. The pairs (3,5) and (5,3) both hash to 6, and any
                // pair with equal ids, such as (4,4), hashes to 0; Equals still tells such pairs
                // apart.
                return p.HeavyChainCloneID ^ p.LightChainCloneID;
            }
        }
    }
    ///<summary>
    /// Mixed == Only clonal, but no chain type
    /// </summary>
    public class MixedClone
    {
        private List<int> HeavyChainIDs = new List<int>(), LightChainIDs = new List<int>();
        /// <summary>
        /// True when either chain id matches one known to this clone; a new clone knows none.
        /// </summary>
        public bool ShouldContain(SemiClone p)
        {
            if (HeavyChainIDs.Contains(p.HeavyChainCloneID) || LightChainIDs.Contains(p.LightChainCloneID))
            {
                return true;
            }
            return false;
        }
    }
}
