/*
 * Guest as GetGuests deserializes it from the hotel server's JSON answer, with its room stays.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.IxteTra.Models
{
    public class Guest
    {
        public string id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public List<RoomStay> roomStays { get; set; }
    }
}
