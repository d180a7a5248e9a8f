/*
 * Describes a receipt tag by Guid id, name and receipt count.
 */
using System;

namespace com.torrolix.mobile.core.BL
{
    public interface IReceiptTag
    {
        Guid id { get; set; }
        string Name { get; set; }
        int ReceiptCount { get; set; }
    }
}
