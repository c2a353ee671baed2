/*
 * Plain data classes with public auto-properties: an empty response type, a room stay with
 * check-in and check-out times, and a key/value pair.
 */
using System;

namespace Resto.Front.Api.IxteTra
{
    /// <summary>
    /// It has no members, so it carries no data of its own.
    /// </summary>
    public class CancelResponse
    {
    }

    public class RoomStay
    {
        public string id { get; set; }
        public string roomId { get; set; }
        public DateTime checkInDateTime { get; set; }
        public DateTime checkOutDateTime { get; set; }
        public string status { get; set; }
        public Amount deposit { get; set; }
    }

    public class State
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
