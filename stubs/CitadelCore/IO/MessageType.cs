/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: whether an HTTP
 * message is a request or a response.
 */
namespace CitadelCore.IO
{
    public enum MessageType
    {
        Request,
        Response
    }
}
