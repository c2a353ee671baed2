/*
 * Carries a transaction identifier paired with a decimal sum as plain data.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.IxteTra
{
    class TravelineExternalData
    {
        public string TransactionId { get; set; }
        public decimal Sum { get; set; }
    }
}
