/*
 * Exposes an entity's integer Identifier and its IsChanged flag.
 */
namespace com.torrolix.mobile.core.BL
{
    public interface IBusinessEntity
    {
        int Identifier { get; set; }
        bool IsChanged { get; set; }
    }
}
