/*
 * Pairs a token with a test of whether a message should reach the subscriber and the delivery call
 * itself.
 */
namespace TinyMessenger
{
    public interface ITinyMessageSubscription
    {
        TinyMessageSubscriptionToken SubscriptionToken { get; }
        bool ShouldAttemptDelivery(ITinyMessage message);
        void Deliver(ITinyMessage message);
    }
}
