/*
 * Describes an attachment by its id, name, type and URL.
 */
using System;

namespace com.torrolix.mobile.core.BL
{
    public interface IAttachment
    {
        string Id { get; set; }
        string Name { get; set; }
        string Type { get; set; }
        string Url { get; set; }
    }
}
