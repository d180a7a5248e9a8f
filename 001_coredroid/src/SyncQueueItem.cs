/*
 * Holds one entry of a sync queue: the direction of the sync and an integer type code, both set by
 * the constructor.
 */
using com.torrolix.mobile.core.BL;
using System;


namespace com.torrolix.mobile.core
{
    public class SyncQueueItem
    {
        public SyncQueueItem(SyncQueueItemDirection direction, int type) : base()
        {
            Direction = direction;
            Type = type;
        }

        public SyncQueueItemDirection Direction { get; set; }

        public int Type { get; set; }
    }
}
