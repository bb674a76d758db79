// Stand-in for dktools.MemoryKey, the DESkey dongle of the vendor SDK, which can't be had here.
// No key is attached: Read answers with the not-found code, there are no modules and no serial.
namespace dktools
{
    public class MemoryKey
    {
        public const int KEY_NOT_FOUND = 3;

        public int[] mModule = new int[0];
        public long mSerialKey = 0;

        public int Read(ref string schema)
        {
            schema = string.Empty;
            return KEY_NOT_FOUND;
        }
    }
}
