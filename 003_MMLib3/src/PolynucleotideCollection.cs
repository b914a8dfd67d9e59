using System;
using System.Linq;

namespace MMLib3
{
    /// <summary>
    /// A class for holding and organizing polynucleotides.
    /// </summary>
    public class PolynucleotideCollection<T> : System.Collections.IEnumerable
    {
        /// <summary>
        /// Kept equal to the longest Seq.Length among members. It is raised on add, rescanned only
        /// when a removal might have taken the longest, and 0 when empty.
        /// </summary>
        protected int maxLength;
        /// <summary>
        /// Keyed by each member's Name. Every rename keeps the key and the member's Name equal, and
        /// keys are unique, so two members never share a name.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, Polynucleotide<T>> members;

        /// <summary>
        /// A name for this collection.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Length of the longest polynucleotide in the collection.
        /// </summary>
        public int MaxLength => maxLength;

        /// <summary>
        /// Initializes an empty PolynucleotideCollection.
        /// </summary>
        public PolynucleotideCollection()
        {
            // Name starts as the literal text "NULL", not a null reference.
            Name = "NULL";
            members = new System.Collections.Generic.Dictionary<string, Polynucleotide<T>>();
            maxLength = 0;
        }
        /// <summary>
        /// Initializes a PolynucleotideCollection with the specified members.
        /// </summary>
        public PolynucleotideCollection(System.Collections.Generic.List<Polynucleotide<T>> _members)
        {
            Name = "NULL";
            members = new System.Collections.Generic.Dictionary<string, Polynucleotide<T>>();
            // Dictionary.Add throws ArgumentException on a repeated Name, so the list must hold
            // unique names.
            for (int x = 0; x < _members.Count; x++)
            {
                members.Add(_members[x].Name, _members[x]);
            }
            // Computed once after all members are in, by enumerating this collection.
            maxLength = getMaxLength(this);
        }
        /// <summary>
        /// Returns the specified Polynucleotide.
        /// </summary>
        /// <param name="name">Name of the polynucletoide to fetch.</param>
        public Polynucleotide<T> this[string name]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown name; test with Contains first.
                return members[name];
            }
        }

        /// <summary>
        /// Checks for the presence of a member with the given name.
        /// </summary>
        /// <param name="name">Target name of Polynucleotide.</param>
        public bool Contains(string name)
        {
            return members.ContainsKey(name);
        }
        /// <summary>
        /// Renames a single member of the collection.
        /// </summary>
        /// <param name="name">Polynucleotide to rename</param>
        /// <param name="newName">New name for the Polynucleotide</param>
        public void Rename(string name, string newName)
        {
            // Renaming to the same name returns before any check, so it succeeds even when no such
            // member exists.
            if (newName == name) return;
            if (members.ContainsKey(name))
            {
                if (!members.ContainsKey(newName))
                {
                    Polynucleotide<T> member = members[name];
                    // The member's own Name changes too, keeping it equal to its key.
                    member.Name = newName;
                    // Adding under the new key before removing the old means a failing Add leaves
                    // the member reachable under its old name.
                    members.Add(newName, member);
                    members.Remove(name);
                }
                else throw new ArgumentException("The new name duplicates an existing name.");
            }
            else throw new System.Collections.Generic.KeyNotFoundException("No item named " + name + " was found.");
        }
        /// <summary>
        /// Renames a set of polynucleotides in this collection.
        /// </summary>
        /// <param name="renameKey">A dictionary describing the old and new names of the polynucleotides to rename.
        /// Dictionary keys are the current names, values are the new names.</param>
        public void Rename(System.Collections.Generic.Dictionary<string, string> renameKey)
        {
            // All entries are checked before any rename, so an invalid entry throws with the
            // collection unchanged. A new name already in use is refused even if its holder is
            // renamed in the same batch, so a swap such as A to B and B to A throws, and so is a
            // new name given to two members.
            foreach (var kvp in renameKey)
            {
                if (!members.ContainsKey(kvp.Key)) throw new ArgumentException("The name " + kvp.Key + " does not exist.");
                if (members.ContainsKey(kvp.Value) && kvp.Key != kvp.Value) throw new ArgumentException("The name " + kvp.Value + " already exists.");
            }
            if (renameKey.Values.Distinct().Count() < renameKey.Count) throw new ArgumentException("Two names are renamed to the same new name.");
            // Only members changes here, not renameKey, so enumerating its keys stays valid.
            // Entries mapping a name to itself are skipped.
            foreach (string s in renameKey.Keys)
            {
                if (renameKey[s] != s)
                {
                    Polynucleotide<T> member = members[s];
                    member.Name = renameKey[s];
                    members.Add(member.Name, member);
                    members.Remove(s);
                }
            }
        }

        /// <summary>
        /// Adds a single member to the collection.
        /// </summary>
        /// <param name="p">Polynucleotide to add.</param>
        public void AddMember(Polynucleotide<T> p)
        {
            // Duplicate names are refused so each key stays unique.
            if (members.ContainsKey(p.Name)) throw new ArgumentException("A polyncleotide with the same name is already present.");
            members.Add(p.Name, p);
            // The first member sets maxLength outright; later ones can only raise it.
            if (members.Count == 1) maxLength = p.Seq.Length;
            else if(p.Seq.Length > maxLength) maxLength = p.Seq.Length;
        }
        /// <summary>
        /// Removes the member with the specified name.
        /// </summary>
        /// <param name="name">Name of the polynucletide to remove.</param>
        /// <returns>Whether or not the removal was successful.</returns>
        public bool RemoveMember(string name)
        {
            if (!members.ContainsKey(name)) return false;
            // Length is read before removal, since the member is gone afterwards.
            int nucLength = members[name].Seq.Length;
            members.Remove(name);
            // Only removing a member as long as the current maximum can lower it, so other
            // removals skip the full rescan. Emptying the collection gives 0.
            if (nucLength == maxLength) maxLength = getMaxLength(this);
            return true;
        }
        /// <summary>
        /// Removes a list of members in a batch.
        /// </summary>
        /// <param name="toRemove">List of names of the polynucleotides to remove.</param>
        /// <returns>Whether or not all the removals were successful.</returns>
        public bool RemoveMembers(System.Collections.Generic.List<string> toRemove)
        {
            // A missing name sets the result to false but does not stop the batch, and the rest
            // are still removed. A name listed twice reports false on its second occurrence.
            bool outcome = true;
            bool needReCount = false;
            foreach (string s in toRemove)
            {
                if (!members.ContainsKey(s)) outcome = false;
                else
                {
                    if (members[s].Seq.Length == maxLength) needReCount = true;
                    members.Remove(s);
                }
            }
            // One rescan after the whole batch instead of one per removal.
            if (needReCount) maxLength = getMaxLength(this);
            return outcome;
        }

        /// <summary>
        /// Number of polynucleotides in this collection.
        /// </summary>
        public int Count => members.Count;

        /// <summary>
        /// Gets an enumerator for this collection.
        /// </summary>
        public PolynucEnum<T> GetEnumerator()
        {
            // Order is the Dictionary's own, with no guarantee. Changing members during
            // enumeration makes the next MoveNext throw InvalidOperationException.
            return new PolynucEnum<T>(members);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Finds the length of the longest polynucleotide in the collection
        /// </summary>
        private static int getMaxLength(PolynucleotideCollection<T> pc)
        {
            // An empty collection gives 0.
            int len = 0;
            foreach (Polynucleotide<T> pn in pc)
            {
                if (pn.Seq.Length > len) len = pn.Seq.Length;
            }
            return len;
        }
        /// <summary>
        /// Checks if all polynucleotides in the collection are the same length.
        /// </summary>
        private static bool getHasUniformLength(PolynucleotideCollection<T> pc)
        {
            // An empty collection counts as uniform; otherwise the first dictionary entry sets the
            // reference length.
            if (pc.Count < 1) return true;
            int len = pc.members.First().Value.Seq.Length;
            foreach (Polynucleotide<T> pn in pc)
            {
                if (pn.Seq.Length != len) return false;
            }
            return true;
        }
        /// <summary>
        /// Checks if all polynucleotides in the collection are the same length.
        /// </summary>
        public bool HasUniformLength()
        {
            return getHasUniformLength(this);
        }
        /// <summary>
        /// Returns a list of the names of the polynucleotides in the collection. No guarantee on order.
        /// </summary>
        public System.Collections.Generic.List<string> GetNames()
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (Polynucleotide<T> p in this.members.Values) names.Add(p.Name);
            return names;
        }
    }

    /// <summary>
    /// Enumerator for a Polynucleotide holder class.
    /// </summary>
    public class PolynucEnum<T> : System.Collections.IEnumerator
    {
        /// <summary>
        /// The enumerator is a struct, so it lives in a mutable field. MoveNext must advance this
        /// stored instance, not a copy.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Polynucleotide<T>>.Enumerator enumerator;
        private System.Collections.Generic.Dictionary<string, Polynucleotide<T>> members;
        public PolynucEnum(System.Collections.Generic.Dictionary<string, Polynucleotide<T>> _members)
        {
            members = _members;
            enumerator = members.GetEnumerator();
        }

        public bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        public void Reset()
        {
        }

        object System.Collections.IEnumerator.Current => Current;

        public Polynucleotide<T> Current
        {
            get
            {
                // A bad position is reported as InvalidOperationException, the exception
                // IEnumerator callers expect.
                try
                {
                    return enumerator.Current.Value;
                }
                catch (IndexOutOfRangeException) { throw new InvalidOperationException(); }
            }
        }
    }

    /// <summary>
    /// Enumerator for a Polynucleotide holder class.
    /// </summary>
    public class PolynucEnumOrdered<T> : System.Collections.IEnumerator
    {
        /// <summary>
        /// List&lt;T&gt;.Enumerator is also a struct; the field must stay mutable for MoveNext to
        /// advance it.
        /// </summary>
        private System.Collections.Generic.List<Polynucleotide<T>>.Enumerator enumerator;
        private System.Collections.Generic.List<Polynucleotide<T>> members;

        /// <summary>
        /// Wraps the given list without copying. Order is list order, and changing the list during
        /// enumeration makes MoveNext throw.
        /// </summary>
        public PolynucEnumOrdered(System.Collections.Generic.List<Polynucleotide<T>> _members)
        {
            members = _members;
            enumerator = members.GetEnumerator();
        }

        public bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        public void Reset()
        {
        }

        object System.Collections.IEnumerator.Current => Current;

        public Polynucleotide<T> Current
        {
            get
            {
                try { return enumerator.Current; }
                catch (IndexOutOfRangeException) { throw new InvalidOperationException(); }
            }
        }
    }


    /// <summary>
    /// A class for holding and organizing polynucleotides in an ordered list.
    /// </summary>
    public class PolynucleotideCollectionOrdered<T> : System.Collections.IEnumerable
    {
        protected int maxLength;
        protected System.Collections.Generic.List<Polynucleotide<T>> members;

        /// <summary>
        /// A name for this collection.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Length of the longest polynucleotide in the collection.
        /// </summary>
        public int MaxLength => maxLength;

        /// <summary>
        /// Initializes an empty PolynucleotideCollection.
        /// </summary>
        public PolynucleotideCollectionOrdered()
        {
            Name = "NULL";
            members = new System.Collections.Generic.List<Polynucleotide<T>>();
            maxLength = 0;
        }
        /// <summary>
        /// Initializes a PolynucleotideCollection with the specified members.
        /// </summary>
        public PolynucleotideCollectionOrdered(System.Collections.Generic.List<Polynucleotide<T>> _members)
        {
            Name = "NULL";
            // Copies the list, so later changes to the caller's list do not reach this collection.
            members = new System.Collections.Generic.List<Polynucleotide<T>>(_members);
            maxLength = getMaxLength(this);
        }
        /// <summary>
        /// Returns the specified Polynucleotide.
        /// </summary>
        /// <param name="index">Index of the polynucletoide to fetch.</param>
        public Polynucleotide<T> this[int index]
        {
            get
            {
                // Throws ArgumentOutOfRangeException outside 0 to Count-1.
                return members[index];
            }
        }

        /// <summary>
        /// Adds a single member to the collection.
        /// </summary>
        /// <param name="p">Polynucleotide to add.</param>
        public void AddMember(Polynucleotide<T> p)
        {
            members.Add(p);
            if (p.Seq.Length > maxLength) maxLength = p.Seq.Length;
        }

        /// <summary>
        /// Number of polynucleotides in this collection.
        /// </summary>
        public int Count => members.Count;

        /// <summary>
        /// Gets an enumerator for this collection.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return new PolynucEnumOrdered<T>(members);
        }

        /// <summary>
        /// Finds the length of the longest polynucleotide in the collection
        /// </summary>
        private static int getMaxLength(PolynucleotideCollectionOrdered<T> pc)
        {
            int len = 0;
            foreach (Polynucleotide<T> pn in pc)
            {
                if (pn.Seq.Length > len) len = pn.Seq.Length;
            }
            return len;
        }
        /// <summary>
        /// Checks if all polynucleotides in the collection are the same length.
        /// </summary>
        private static bool getHasUniformLength(PolynucleotideCollectionOrdered<T> pc)
        {
            // Empty counts as uniform; the member at index 0 sets the reference length.
            if (pc.Count < 1) return true;
            int len = pc.members.First().Seq.Length;
            foreach (Polynucleotide<T> pn in pc)
            {
                if (pn.Seq.Length != len) return false;
            }
            return true;
        }
        /// <summary>
        /// Checks if all polynucleotides in the collection are the same length.
        /// </summary>
        public bool HasUniformLength()
        {
            return getHasUniformLength(this);
        }
    }
}
