/*
 * Checks a BIC address typed into a dialog. It keeps only ASCII letters and digits, upper-cases
 * them, and accepts the input when nothing is left or when the core BIC check passes.
 */
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
    public class BICAddressValidator : DialogHelper.Validator
    {
        public bool validate(string value, out string errorText)
        {
            // The error text is set first so the false branch can return it unchanged. Only the
            // success branch clears it.
            errorText = StringResourceAccessor.GetString("INVALID_BIC_ADDRESS");
            //Removes all non-alphanumeric characters
            var newValue = System.Text.RegularExpressions.Regex.Replace(value.Trim(), "[^a-zA-Z0-9]", "").ToUpper();
            // Input with no letters or digits, such as " - ", counts as valid, so the field may be
            // left blank.
            if (newValue.Length == 0 || com.torrolix.mobile.core.Utilities.IsValidBICAddress(newValue))
            {
                errorText = "";
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
