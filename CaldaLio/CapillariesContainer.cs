/*
 * Holds a list of Capillaries and finds one by a linear scan, matching the requested id against
 * each entry's CapillariesCount and returning null when none matches.
 */
using System.Collections.Generic;

namespace CaldaLio
{
    public class CapillariesContainer
    {
        private List<Capillaries> TheCapillariesList = new List<Capillaries>();

        public CapillariesContainer()
        {
        }

        public Capillaries GetByCapID(int id)
        {
            for (int i = 0; i < TheCapillariesList.Count; i++)
                if (TheCapillariesList[i].CapillariesCount == id) return TheCapillariesList[i];

            return null;
        }
    }
}
