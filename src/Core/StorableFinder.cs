/*
 * Finds components of type T for an atom, and a null atom yields none. A root atom searches its
 * own hierarchy. A sub-atom climbs to the topmost parent, searches that whole hierarchy and keeps
 * only storables whose containingAtom is this atom. FindStorable takes the first match or default.
 */
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    internal static class StorableFinder
    {
        internal static IEnumerable<T> FindStorables<T>(this Atom atom) where T : JSONStorable
        {
            if (atom == null)
            {
                return Enumerable.Empty<T>();
            }

            if (atom.parentAtom == null)
            {
                return atom.GetComponentsInChildren<T>();
            }

            Atom itr = atom.parentAtom;
            while (itr.parentAtom != null)
            {
                itr = itr.parentAtom;
            }

            return itr.GetComponentsInChildren<T>().Where(a => a.containingAtom == atom);
        }

        internal static T FindStorable<T>(this Atom atom) where T : JSONStorable
        {
            return StorableFinder.FindStorables<T>(atom).FirstOrDefault<T>();
        }
    }
}
