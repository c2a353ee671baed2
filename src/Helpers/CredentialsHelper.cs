/*
 * Credentials for the host operations that change an order, signed in with the plug-in's pin.
 */
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.IxteTra.Helpers
{
    public static class CredentialsHelper
    {
        public static ICredentials GetCredentials(IOperationService os)
        {
            return os.AuthenticateByPin("PIN_PLACEHOLDER");
        }
    }
}
