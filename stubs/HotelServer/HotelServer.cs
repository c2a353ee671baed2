/*
 * Stand-in for the hotel server: a small HTTP server on localhost that keeps guests with their room
 * stays and deposits in memory. It answers GET {provider}/guests?roomNumber=N with the guests staying
 * in room N, POST {provider}/payments with a new transaction id (a Deposit payment is taken off the
 * room stay's deposit, and refused past it), and POST {provider}/payments/{id}/cancel by undoing
 * that transaction once. With an api key set, requests must carry it in X-Api-Key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HotelServer
{
    public class HotelServer : IDisposable
    {
        private class Transaction
        {
            public JObject RoomStay;
            public decimal Amount;
            public bool Cancelled;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly JArray guests;
        private readonly string apiKey;
        private readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();

        public HotelServer(string prefix, JArray guests, string apiKey = null)
        {
            this.guests = guests;
            this.apiKey = apiKey;
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Listen);
        }

        public void Dispose() => listener.Close();

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                int status;
                object answer;
                lock (transactions)
                {
                    status = Handle(context.Request, out answer);
                }

                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private int Handle(HttpListenerRequest request, out object answer)
        {
            answer = new { };
            if (!string.IsNullOrEmpty(apiKey) && request.Headers["X-Api-Key"] != apiKey)
            {
                answer = new { errorCode = "Unauthorized" };
                return 401;
            }

            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            var last = path.Last();
            if (request.HttpMethod == "GET" && last == "guests")
            {
                answer = GuestsInRoom(request.QueryString["roomNumber"]);
                return 200;
            }

            if (request.HttpMethod == "POST" && last == "payments")
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    return Pay(JObject.Parse(reader.ReadToEnd()), out answer);
                }
            }

            if (request.HttpMethod == "POST" && last == "cancel" && path.Length >= 3 && path[path.Length - 3] == "payments")
            {
                return Cancel(path[path.Length - 2], out answer);
            }

            answer = new { errorCode = "NotFound" };
            return 404;
        }

        private JArray GuestsInRoom(string roomNumber)
        {
            var found = new JArray();
            foreach (JObject guest in guests)
            {
                var stays = ((JArray)guest["roomStays"]).Where(s => (string)s["roomId"] == roomNumber && (string)s["status"] == "CheckedIn").ToList();
                if (stays.Count > 0)
                {
                    var copy = (JObject)guest.DeepClone();
                    copy["roomStays"] = new JArray(stays);
                    found.Add(copy);
                }
            }

            return found;
        }

        private int Pay(JObject request, out object answer)
        {
            var amount = ((JArray)request["services"] ?? new JArray()).Sum(s => (decimal?)s["payment"]?["amount"] ?? 0);
            var method = (string)request["paymentMethod"];
            JObject stay = null;

            if (method == "Deposit" || method == "Credit")
            {
                var guest = guests.FirstOrDefault(g => (string)g["id"] == (string)request["guestId"]);
                stay = (JObject)guest?["roomStays"]?.FirstOrDefault(s => (string)s["id"] == (string)request["roomStayId"]);
                if (stay == null)
                {
                    answer = new { errorCode = "RoomStayNotFound" };
                    return 404;
                }
            }

            if (method == "Deposit")
            {
                var deposit = (decimal?)stay["deposit"]?["amount"] ?? 0;
                if (amount > deposit)
                {
                    answer = new { errorCode = "InsufficientDeposit" };
                    return 400;
                }

                stay["deposit"]["amount"] = deposit - amount;
            }
            else
            {
                stay = null;
            }

            var id = Guid.NewGuid().ToString();
            transactions[id] = new Transaction { RoomStay = stay, Amount = amount };
            answer = new { transactionId = id };
            return 200;
        }

        private int Cancel(string transactionId, out object answer)
        {
            if (!transactions.TryGetValue(transactionId, out var transaction) || transaction.Cancelled)
            {
                answer = new { errorCode = "TransactionNotFound" };
                return 404;
            }

            if (transaction.RoomStay != null)
            {
                transaction.RoomStay["deposit"]["amount"] = (decimal)transaction.RoomStay["deposit"]["amount"] + transaction.Amount;
            }

            transaction.Cancelled = true;
            answer = new { };
            return 200;
        }
    }
}
