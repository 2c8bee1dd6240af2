/*
 * Marks any message the hub carries; Sender identifies who published it.
 */
namespace TinyMessenger
{
    public interface ITinyMessage
    {
        object Sender { get; }
    }
}
