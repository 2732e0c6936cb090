/*
 * Mutable holder for a credit price, a cash price and a decimal-places count.
 */
namespace FD2TestUtility;

public sealed class CustomPriceResult {
    public decimal CreditPrice;
    public decimal CashPrice;
    public int PriceDecimals;     // 0,1,2,3...
}
