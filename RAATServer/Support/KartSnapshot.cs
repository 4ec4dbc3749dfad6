/*
 * Wraps a byte array that is set once at construction.
 */
namespace Eldelin.Support
{
    class KartSnapshot
    {
        public byte[] Data { get; private set; }

        public KartSnapshot(byte[] data)
        {
            Data = data;
        }
    }
}
