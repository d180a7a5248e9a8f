/*
 * Two separate contracts: one for an object's Id, one for its ExternalId.
 */
namespace com.torrolix.mobile.core.SAL
{
    public interface IRemoteObject
    {
		string Id { get; set; }
    }
    public interface IRemoteObjectExternal
    {
		string ExternalId { get; set; }
    }
}
