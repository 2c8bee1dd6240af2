/*
 * Receives a message together with its target subscription, so a proxy can run that subscription's
 * delivery in its own way.
 */
namespace TinyMessenger
{
    public interface ITinyMessageProxy
    {
        void Deliver(ITinyMessage message, ITinyMessageSubscription subscription);
    }
}
