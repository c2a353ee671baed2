/*
 * Client of the hotel server named by the server setting: guests by room number, payments that
 * return a transaction id, and their cancellation. Requests carry the api_key setting and go under
 * the service_provider_id path. An error answer from the server gives null or false; a network
 * failure leaves as WebException.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.IxteTra.Logger;
using Resto.Front.Api.IxteTra.Models;
using Resto.Front.Api.IxteTra.Properties;

namespace Resto.Front.Api.IxteTra
{
    public static class Ixvinex
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Ixvinex));

        private static WebClient CreateClient()
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers["X-Api-Key"] = Settings.Default.api_key;
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            return client;
        }

        private static string Url(string path) =>
            $"{Settings.Default.server.TrimEnd('/')}/{Settings.Default.service_provider_id}/{path}";

        public static List<Guest> GetGuests(string roomNumber)
        {
            using (var client = CreateClient())
            {
                return JsonConvert.DeserializeObject<List<Guest>>(client.DownloadString(Url($"guests?roomNumber={WebUtility.UrlEncode(roomNumber)}")));
            }
        }

        public static PaymentResponse Payment(PaymentRequest request)
        {
            try
            {
                using (var client = CreateClient())
                {
                    return JsonConvert.DeserializeObject<PaymentResponse>(client.UploadString(Url("payments"), JsonConvert.SerializeObject(request)));
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                _logger.Error("Payment refused", e, nameof(Payment));
                return null;
            }
        }

        public static bool Cancel(string transactionId)
        {
            try
            {
                using (var client = CreateClient())
                {
                    client.UploadString(Url($"payments/{WebUtility.UrlEncode(transactionId)}/cancel"), "");
                    return true;
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                _logger.Error("Cancel refused", e, nameof(Cancel));
                return false;
            }
        }
    }
}
