/*
 * Describes a receipt backside: whether it has data, and its render URL.
 */
namespace com.torrolix.mobile.core.BL
{
    public interface IBackside
    {
        bool HasData { get; set; }
        string RenderUrl { get; set; }
    }
}
