/*
 * Says whether the action code came from the Bank or the Market range.
 */
namespace Nortalia.PosCommunicatorLib
{
    public enum transType
    {
        Bank = 0,
        Market = 1
    }
}
