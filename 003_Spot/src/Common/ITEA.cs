/*
 * Contract for encrypting byte arrays or strings and decrypting byte arrays back.
 */
namespace Spot.Common
{
    public interface ITEA
    {
        byte[] Encrypt(byte[] clear);
        byte[] Encrypt(string clear);
        byte[] Decrypt(byte[] crypt);
    }
}
