/*
 * Holds a list of PCIe cards; the base SearchCards returns true and leaves the ref list as passed.
 */
namespace Ixvotor.Core.Communicate.PCIE
{
    using System.Collections.Generic;

    public class IxvotorPCIEManager
    {
        public List<IxvotorPCIECard> CardList { get; set; }
        public virtual bool SearchCards(ref List<IxvotorPCIECard> card_list)
        {
            // Not implemented
            return true;
        }
    }
}
