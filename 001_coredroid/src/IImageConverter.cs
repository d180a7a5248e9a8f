/*
 * Converts image data from a byte array or a file name into T.
 */
namespace com.torrolix.mobile.core
{
    public interface IImageConverter<T>
    {
        T Convert(byte[] data);
        T Convert(string fileName);
    }
}
