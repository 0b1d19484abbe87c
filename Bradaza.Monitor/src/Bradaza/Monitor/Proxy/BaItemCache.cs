/*
 * Holds a string value with a timestamp and a response code, filled together by the three-argument
 * constructor or left at their defaults by the empty one.
 */
namespace BRADAZA.Monitor.Proxy;

public partial class BaItemCache
{
    public string Value { get; set; }
    public long Timestamp { get; set; }
    public int ZstpResponseCode { get; set; }

    public BaItemCache()
    {
        
    }

    public BaItemCache(string value, long time, int zstpResponseCode)
    {
        Value = value;
        Timestamp = time;
        ZstpResponseCode = zstpResponseCode;
    }
}
