/*
 * Holds per-entry state for travel deductions and accommodations as plain fields and properties.
 * Both classes derive from Java.Lang.Object so instances can be passed to Android APIs that take
 * Java objects.
 */
using Android.Support.Design.Widget;
using Android.Widget;
using com.torrolix.mobile.core.BL;
using Java.Lang;
using System;

namespace com.torrolix.mobile.droid
{
    public class DeductionHolder : Java.Lang.Object
    {
        public TravelDeduction TravelDeduction { get; set; }

        /// <summary>
        /// Each of the three previous meal types starts as the FOOD_IN_REPRESENTATION enum name,
        /// kept as a string rather than as the enum.
        /// </summary>
        public string deductionTypeBreakfastPrev = TravelDeduction.DeductionType.FOOD_IN_REPRESENTATION.ToString();
        public string deductionTypeLunchPrev = TravelDeduction.DeductionType.FOOD_IN_REPRESENTATION.ToString();
        public string deductionTypeDinnerPrev = TravelDeduction.DeductionType.FOOD_IN_REPRESENTATION.ToString();
        public long selectedPosition;
        public bool firstSelectionCalled = false;
        public TextInputLayout tilBreakFast;
        public TextInputLayout tilLunch;
        public TextInputLayout tilDinner;
        public CheckBox cbBreakFast;
        public CheckBox cbLunch;
        public CheckBox cbDinner;
    }

    public class AccommodationHolder : Java.Lang.Object
    {
        /// <summary>
        /// FromDate is nullable while ToDate is not, so only the start date can be left unset.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public TravelAccomodation TravelAccommodation { get; set; }

    }
}
