/*
 * A transport contract that registers and removes event ids for a site, sends events and replies,
 * and polls for incoming messages.
 */
namespace Pritatro.IMPRESReprogrammer.CommonUtilsLib
{
    public interface IAsyncRemoteEvent
    {
        bool Register(SitePoint source, string EventId);

        bool Remove(SitePoint source, string EventId);

        int RaiseEvent(string EventId, RemoteEventArgs e);

        bool Response(string EventId, RemoteEventArgs e);

        RemoteEventArgs Recieve(SitePoint source);
    }
}
