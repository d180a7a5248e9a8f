/*
 * Describes an entry such as a receipt or an allowance: its kind, an optional amount and date, a
 * description, and custom field values.
 */
using System;
using com.torrolix.mobile.core.SAL;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public interface IVerification : IBusinessEntity, IRemoteObject
    {
        VerificationType ClassType { get; set; }

        Nullable<double> Amount { get; set; }

        string Description { get; set; }

        Nullable<DateTime> Date { get; set; }

        string AmountFormatted { get; set; }

        /// <summary>
        /// The list has only a getter, so callers change its contents rather than replace it.
        /// </summary>
        List<CustomFieldValue> CustomFieldValues { get;}
    }
}
