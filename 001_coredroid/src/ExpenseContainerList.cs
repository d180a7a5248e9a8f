/*
 * Keeps an ordered list of containers, each pairing an expense record with an optional receipt and
 * two flags. Entries are found by record Id, receipt Id, integer Identifier or position. Add and
 * AddFirst reject a second entry with the same record Id, while AddOrUpdate and AddOrUpdateFirst
 * replace the matching entry in place. IsDirty and IsInMemory report whether any entry carries
 * those flags.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core {
    /// <summary>
    /// One entry of the list; the receipt may be null, and the receipt lookups skip such entries.
    /// </summary>
    public class ExpenseContainer {
        internal ExpenseRecord _record;
        internal Receipt _receipt;
        /// <summary>
        /// Set together with _dirty by Add and AddFirst, and IsDirty counts an in-memory entry as
        /// dirty even when _dirty is false.
        /// </summary>
        internal bool _inMemory;
        internal bool _dirty;
        public bool Dirty {
            get {
                return _dirty;
            }
            set {
                _dirty = value;
            }
        }
        public ExpenseRecord Record {
            get {
                return _record;
            }
            set {
                _record = value;
            }
        }
        public Receipt Receipt {
            get {
                return _receipt;
            }
            set {
                _receipt = value;
            }
        }
        public bool InMemory {
            get {
                return _inMemory;
            }
            set {
                _inMemory = value;
            }
        }
    }
    public class ExpenseContainerList {
        /// <summary>
        /// Private; outside callers read the same value through Size.
        /// </summary>
        private int Count {
            get {
                return _list.Count;
            }
        }
        /// <summary>
        /// Returns null instead of throwing for an out-of-range index, e.g. -1, or 3 when the list
        /// holds 3 entries.
        /// </summary>
        internal ExpenseContainer GetContainer(int idx) {
            if (idx >= Count || idx < 0) {
                return null;
            }
            return this._list[idx];
        }
        /// <summary>
        /// First entry whose record Id matches; null when none does.
        /// </summary>
        internal ExpenseContainer GetContainer(string id) {
            return this._list.FirstOrDefault(r => r.Record.Id == id);
        }
        /// <summary>
        /// Entries without a receipt are skipped, so this is null when no receipt has this Id.
        /// </summary>
        internal ExpenseContainer GetReceiptContainer(string id) {
            return this._list.FirstOrDefault(r => (r.Receipt != null && r.Receipt.Id == id));
        }
        internal ExpenseContainer GetReceiptContainer(int identifier) {
            return this._list.FirstOrDefault(r => (r.Receipt != null && r.Receipt.Identifier == identifier));
        }
        /// <summary>
        /// Throws ArgumentException when an entry with the same record Id already exists; a new
        /// entry starts dirty exactly when it is in memory.
        /// </summary>
        internal void Add(ExpenseRecord record, Receipt receipt, bool inMemory) {
            if (this._list.FirstOrDefault(e => e._record.Id == record.Id) != null) {
                throw new ArgumentException("ExpenseRecord already exist in collection", "record");
            }
            this._list.Add(new ExpenseContainer() {
                Record = record,
                Receipt = receipt,
                    InMemory = inMemory,
                    Dirty = inMemory
            });
        }

        /// <summary>
        /// Same duplicate check and flags as Add, but inserts at index 0 so the entry becomes
        /// Get(0) and the head of List.
        /// </summary>
        internal void AddFirst(ExpenseRecord record, Receipt receipt,bool inMemory) {
            if (this._list.FirstOrDefault(e => e._record.Id == record.Id) != null) {
                throw new ArgumentException("ExpenseRecord already exist in collection", "record");
            }
            this._list.Insert(0, new ExpenseContainer() {
                Record = record,
                Receipt = receipt,
                    InMemory = inMemory,
                    Dirty = inMemory
            });
        }
        public bool ExpenseExist(string id) {
            if (this._list.FirstOrDefault(r => r._record.Id == id) == null) {
                return false;
            }
            return true;
        }
        internal bool ExpenseExistInMemory(string id) {
            if (this._list.FirstOrDefault(r => (r._record.Id == id && r.InMemory)) == null) {
                return false;
            }
            return true;
        }
        public int Size() {
            return this._list.Count;
        }
        /// <summary>
        /// Removes and returns the first entry whose record Id matches; returns null and leaves the
        /// list unchanged when none does.
        /// </summary>
        internal ExpenseContainer GetAndRemove(string id) {
            ExpenseContainer container = null;
            int index = this._list.FindIndex(r => r.Record.Id == id);
            if (index >= 0) {
                container = this._list[index];
                this._list.RemoveAt(index);
            }
            return container;
        }
        /// <summary>
        /// Same as the string overload, but matched on the record's integer Identifier.
        /// </summary>
        internal ExpenseContainer GetAndRemove(int id) {
            ExpenseContainer container = null;
            int index = this._list.FindIndex(r => r.Record.Identifier == id);
            if (index >= 0) {
                container = this._list[index];
                this._list.RemoveAt(index);
            }
            return container;
        }
        /// <summary>
        /// A match is replaced by the whole container at the same position, so its flags become
        /// those of the argument; with no match it is appended.
        /// </summary>
        internal void AddOrUpdate(ExpenseContainer container) {
            int index = this._list.FindIndex(r => r.Record.Id == container.Record.Id);
            if (index >= 0) {
                this._list[index] = container;
            } else {
                this._list.Add(container);
            }
        }
        /// <summary>
        /// As AddOrUpdate, except a new entry goes to the front; an existing one keeps its place.
        /// </summary>
        internal void AddOrUpdateFirst(ExpenseContainer container) {
            int index = this._list.FindIndex(r => r.Record.Id == container.Record.Id);
            if (index >= 0) {
                this._list[index] = container;
            } else {
                this._list.Insert(0, container);
            }
        }
        /// <summary>
        /// Builds a new list on every read, so adding to or removing from it leaves this collection
        /// unchanged.
        /// </summary>
        public List<ExpenseRecord> List {
            get {
                return (this._list.Select(c => c.Record)).ToList();
            }
        }
        public ExpenseRecord Get(int idx) {
            if (idx >= Count || idx < 0) {
                return null;
            }
            return this._list[idx]._record;
        }
        /// <summary>
        /// inMemory is written only on a match, so on a miss the caller's value stays as passed and
        /// the result is null.
        /// </summary>
        internal ExpenseRecord FindRecord(string id, ref bool inMemory) {
            var container = this._list.FirstOrDefault(r => r.Record.Id == id);
            if (container != null) {
                inMemory = container.InMemory;
            }
            return container?.Record;
        }

        internal ExpenseRecord FindRecord(int identifier, ref bool inMemory) {
            var container = this._list.FirstOrDefault(r => r.Record.Identifier == identifier);
            if (container != null) {
                inMemory = container.InMemory;
            }
            return container?.Record;
        }
        /// <summary>
        /// True if any entry is dirty or in memory; false for an empty list.
        /// </summary>
        internal bool IsDirty() {
            return this._list.FirstOrDefault(r => (r.Dirty || r.InMemory)) != null;
        }
        internal bool IsInMemory() {
            return this._list.FirstOrDefault(r => r.InMemory) != null;
        }
        /// <summary>
        /// Position matters: GetContainer(int), Get and List follow this order.
        /// </summary>
        private List < ExpenseContainer > _list = new List<ExpenseContainer>();
    }
}
