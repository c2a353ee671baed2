/*
 * Data holder for a monetary amount and its currency, defaulting to the configured setting.
 */
namespace Resto.Front.Api.IxteTra
{
    public class Amount
    {
        public decimal amount { get; set; }
        public string currency { get; set; } = Properties.Settings.Default.currency;
    }
}
