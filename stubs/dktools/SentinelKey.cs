// Stand-in for dktools.SentinelKey, the SafeNet/Gemalto Sentinel dongle of the vendor SDK, which can't be had here.
// No key is attached: GetSerial is empty.
namespace dktools
{
    public class SentinelKey
    {
        public string GetSerial()
        {
            return string.Empty;
        }
    }
}
