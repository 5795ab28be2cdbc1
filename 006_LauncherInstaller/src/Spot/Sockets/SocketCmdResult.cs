/*
 * Holds a status string and a content string as public fields.
 */
namespace Spot.Sockets
{
    public class SocketCmdResult
    {
        public string Status;
        public string Content;
    }
}
