/*
 * Carries the slot number and the new active state when a communicator's activity changes.
 */
using System;

namespace Ixvotor.Core.Communicate
{
    public class CommunicateActiveChangedEventArgs : EventArgs
    {
        public int SlotNo { get; }

        public bool Active { get; }

        public CommunicateActiveChangedEventArgs(int slotNo, bool active)
        {
            SlotNo = slotNo;
            Active = active;
        }
    }
}
