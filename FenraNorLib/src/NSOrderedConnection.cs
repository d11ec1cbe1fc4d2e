/*
 * Pairs a link type with an order, both fixed at construction; EncodeCapability builds one with
 * VIDEO and NONE.
 */
namespace FenraNorLib
{
    public class NSOrderedConnection
    {
        public NSConnectionType Type { get; }

        public NSConnectionOrder Order { get; }

        public NSOrderedConnection(NSConnectionType type, NSConnectionOrder order)
        {
            Type = type;
            Order = order;
        }
    }
}
