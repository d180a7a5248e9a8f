/*
 * Event data for a finished upload: the UploadType that ran, whether it succeeded and, optionally,
 * the local integer ids it touched. AffectedIdentifiers is null when the constructor gets no list.
 */
using System;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public class UploadFinishedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public UploadType UploadType { get; set; }
        public IList<int> AffectedIdentifiers { get; set; }

        public UploadFinishedEventArgs(UploadType uploadType, bool success, IList<int> affectedIdentifiers = null)
        {
            UploadType = uploadType;
            Success = success;
            AffectedIdentifiers = affectedIdentifiers;
        }
    }
}
