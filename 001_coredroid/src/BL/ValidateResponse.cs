/*
 * Carries one validation result, with an error code, a severity and text fields, and offers static
 * helpers over a list of such results. FormatText and FormatFatalText build user messages, while
 * CanSave, HasBlocker and HasErrors answer yes-or-no questions. Most messages come from string
 * resources looked up through StringResourceAccessor, several keyed by the ErrorCode name itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.core.BL
{
   public class ValidateResponse
    {
        public string Id { get; set; }

        public string PropertyName { get; set; }

        public ErrorCode Error { get; set; }

        public CheckType Type { get; set; }

        public string ErrorText { get; set; }

        public string Key { get; set; }

        public string ExpenseDescription { get; set; }

        /// <summary>
        /// HasBlocker checks only for BLOCKER, while HasErrors counts anything that is not WARNING,
        /// so UNKNOWN counts as an error there.
        /// </summary>
        public enum CheckType { UNKNOWN, WARNING, BLOCKER }

        /// <summary>
        /// For the group of codes handled together in FormatText, the member name is the resource
        /// key, so renaming a member changes which text is shown.
        /// </summary>
        public enum ErrorCode
        {
            UNKNOWN,
            INTERNAL,
            BALANCE_IS_NEGATIVE,
            DB_SCHEMA_VIOLATION,
            DISTANCE_IN_TRANSPORT_TO_LARGE,
            DISTANCE_ON_GRAVEL_TO_LARGE,
            DISTANCE_WITH_CARAVAN_TO_LARGE,
            DISTANCE_WITH_DOG_TO_LARGE,
            DISTANCE_WITH_HEAVY_CARAVAN_TO_LARGE,
            DISTANCE_WITH_TRAILER_TO_LARGE,
            EXPENSE_ALREADY_EXIST,
            EXPENSE_INVALID_VAT,
            EXPENSE_NEW_EXPENSES_DISABLED,
            FROM_TO_MANDATORY,
            REQUIRED_FIELD
        }

        /// <summary>
        /// Appends one line per response, each ending in \r\n, chosen by Error alone; Type plays no
        /// part. An empty list gives an empty string.
        /// </summary>
        public static string FormatText(IList<ValidateResponse> responses)
        {
            string text = "";

            foreach (ValidateResponse r in responses)
            {
                string t = r.Error.ToString();

                switch (r.Error)
                {
                    case ErrorCode.INTERNAL:
                        text += StringResourceAccessor.GetString("JINT_INTERNAL_ERROR") + ": " + r.ErrorText + "\r\n";
                        break;
                    case ErrorCode.DB_SCHEMA_VIOLATION:
                        // PropertyName replaces the UNKNOWN resource text when present and is
                        // inserted into the DB_SCHEMA_VIOLATION format string.
                        var propertyname = StringResourceAccessor.GetString("UNKNOWN");

                        if (r.PropertyName != null)
                        {
                            propertyname = r.PropertyName;
                        }

                        text += String.Format(StringResourceAccessor.GetString("DB_SCHEMA_VIOLATION"), propertyname) + "\r\n";
                        break;
                    case ErrorCode.REQUIRED_FIELD:
                        var property = StringResourceAccessor.GetString("UNKNOWN");

                        // When Key is set, its resource text replaces the UNKNOWN text. If that
                        // lookup returns null or empty, PropertyName is used instead, and a null
                        // there leaves an empty slot in the formatted message.
                        if (r.Key != null) {
                            property = StringResourceAccessor.GetString(r.Key);

                        }

                        // If there is no key we can try the PropertyName
                        if (string.IsNullOrEmpty(property))
                        {
                            property = r.PropertyName;
                        }

                        // ExpenseDescription is appended after a space, so a null description
                        // leaves a trailing space before the line break.
                        text += String.Format(StringResourceAccessor.GetString("REQUIRED_FIELD_FOR_EXPENSE"), property) + " " + r.ExpenseDescription + "\r\n";

                        break;
                    case ErrorCode.BALANCE_IS_NEGATIVE:
                    case ErrorCode.DISTANCE_IN_TRANSPORT_TO_LARGE:
                    case ErrorCode.DISTANCE_ON_GRAVEL_TO_LARGE:
                    case ErrorCode.DISTANCE_WITH_CARAVAN_TO_LARGE:
                    case ErrorCode.DISTANCE_WITH_DOG_TO_LARGE:
                    case ErrorCode.DISTANCE_WITH_HEAVY_CARAVAN_TO_LARGE:
                    case ErrorCode.DISTANCE_WITH_TRAILER_TO_LARGE:
                    case ErrorCode.EXPENSE_ALREADY_EXIST:
                    case ErrorCode.EXPENSE_INVALID_VAT:
                    case ErrorCode.EXPENSE_NEW_EXPENSES_DISABLED:
                    case ErrorCode.FROM_TO_MANDATORY:
                        // t holds the enum name, so for EXPENSE_INVALID_VAT this looks up the
                        // resource key EXPENSE_INVALID_VAT.
                        text += StringResourceAccessor.GetString(t) + "\r\n";
                        break;
                    case ErrorCode.UNKNOWN:
                        // UNKNOWN shows the raw ErrorText with no resource lookup.
                        text += r.ErrorText + "\r\n";
                        break;
                    default:
                        break;
                }
            }

            return text;
        }

        /// <summary>
        /// Collects the raw ErrorText of DB_SCHEMA_VIOLATION responses only, one per line, and
        /// skips all others.
        /// </summary>
        public static string FormatFatalText(IList<ValidateResponse> responses)
        {
            var text = "";

            foreach (ValidateResponse r in responses)
            {
                switch (r.Error)
                {
                    case ErrorCode.DB_SCHEMA_VIOLATION:
                        text += r.ErrorText + "\r\n";
                        break;
                    default:
                        break;
                }
            }

            return text;
        }

        /// <summary>
        /// Returns false when any response is a DB_SCHEMA_VIOLATION, whatever its Type. An empty
        /// list returns true, and a null list throws from FirstOrDefault.
        /// </summary>
        public static bool CanSave(IList<ValidateResponse> responses)
        {
            var animal = responses.FirstOrDefault(arg => arg.Error == ErrorCode.DB_SCHEMA_VIOLATION);

            if (animal != null)
            {
                return false;
            }

            return true;
        }

        public static bool HasBlocker(IList<ValidateResponse> responses)
        {
            var animal = responses.FirstOrDefault(arg => arg.Type == CheckType.BLOCKER);

            if (animal != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true for any response whose Type is BLOCKER or UNKNOWN. A list of only warnings,
        /// or an empty list, returns false.
        /// </summary>
        public static bool HasErrors(IList<ValidateResponse> responses)
        {
            var animal = responses.FirstOrDefault(arg => (arg.Type != CheckType.WARNING));

            if (animal != null)
            {
                return true;
            }

            return false;
        }
    }
}
