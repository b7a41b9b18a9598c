/*
 * Carries one strike's call and put prices with the expiry and the underlying value, fixed once
 * built because of required and init.
 */
namespace QuaroDor._02_Views;

public class OptionData
{
    public int StrikePrice { get; init; }
    public required string ExpiryDate { get; init; }
    public double UnderlyingValue { get; init; }
    public required OptionDetails Ce { get; init; }
    public required OptionDetails Pe { get; init; }
}

public class OptionDetails
{
    public double LastPrice { get; init; }
}
