/*
 * Defines the message type the library publishes, plus one static hub shared by all its publishers
 * and subscribers.
 */
using TinyMessenger;

namespace SATLib
{
    public class Mensagem : TinyMessageBase
    {
        public Mensagem(object sender)
            : base(sender)
        {
        }
    }

    public static class Publicacao
    {
        public static TinyMessengerHub messageHub = new TinyMessengerHub();
    }
}
