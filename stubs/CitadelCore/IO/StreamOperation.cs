/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: names the stream
 * operation given to a streamed-inspection handler. Streamed inspection is not rebuilt here, so
 * the proxy never calls such a handler and no operation is named.
 */
namespace CitadelCore.IO
{
    public enum StreamOperation
    {
    }
}
