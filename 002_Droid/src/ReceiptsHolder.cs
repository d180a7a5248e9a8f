using System.Collections.Generic;

using com.torrolix.mobile.core.BL;


namespace com.torrolix.mobile.droid {
    /// <summary>
    /// Because of how Activities are spun up and down sometime we need a way to have a constant reference for global variables.
    /// This is one way to go about this.  We keep an instance of the Receiptholder always and if we need to display its content, 
    /// we just set it to the current activity.
    /// </summary>
    public class ReceiptsHolder {
        protected IList<Receipt> _receipts = new List<Receipt>();

        public void AddReceipt(Receipt receipt) {
            _receipts.Add(receipt);
        }

        public void Clear() {
            _receipts.Clear();
        }

        /// <summary>
        /// Replaces rather than appends. Clear runs first, so a null argument throws only after the
        /// holder has already been emptied.
        /// </summary>
        public void AddReceipts(IList<Receipt> receipts) {
            Clear();
            foreach (Receipt receipt in receipts) {
                AddReceipt(receipt);
            }
        }

        /// <summary>
        /// An index outside 0..Count()-1 throws ArgumentOutOfRangeException from the underlying
        /// list.
        /// </summary>
        public Receipt this[int idx] {
            get { return _receipts[idx]; }
        }

        public int Count() {
            return _receipts.Count;
        }
    }
}
