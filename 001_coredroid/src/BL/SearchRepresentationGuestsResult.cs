/*
 * Guest search hit whose ToString gives "name (company)", so name A and company B render as "A
 * (B)".
 */
namespace com.torrolix.mobile.core.BL
{
    public class SearchRepresentationGuestsResult
    {
        public string name;
        public string company;

        public override string ToString()
        {
            return string.Format("{0} ({1})", name, company);
        }
    }
}
