using System.Net;

namespace FakeClock
{
    // Placeholder: the [session] work replaces this file with the V3 clock's session messages.
    partial class Clock
    {
        byte[] HandleSession(byte[] request, IPEndPoint from)
        {
            return null;
        }
    }
}
