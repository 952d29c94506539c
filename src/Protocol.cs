/*
 * Declares the market's byte-sized action codes and wire message kinds, plus a constant protocol
 * version string.
 */
namespace ValheimMarket
{
    internal enum MarketAction : byte
    {
        Snapshot = 1, CreateListing, Buy, MakeOffer, AcceptOffer,
        RejectOffer, CancelListing, CancelOffer, Collect, SellToNpc
    }

    internal static class MarketVersion
    {
        internal const string Value = "1.1.3";
    }

    internal enum WireKind : byte { Request = 1, Result = 2, Snapshot = 3, ClaimGrant = 4, ClaimAck = 5 }
}
