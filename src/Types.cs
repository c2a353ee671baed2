/*
 * Enums for the payment method and for the state of ChooseButton's guest search.
 */
namespace Resto.Front.Api.IxteTra
{
    public enum PaymentMethodType
    {
        Credit
    }

    public enum StateType
    {
        None,
        ClientFound
    }
}
