/*
 * Keeps an in-memory list of HotelData records keyed by order id, loaded once from data.json in
 * the plugin's data storage directory when the class is first used. Adding, removing, looking up
 * and selecting a guest change only the list. Nothing reaches disk until Save writes the whole
 * list back as JSON.
 */
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.IxteTra.Models;

namespace Resto.Front.Api.IxteTra.Windows
{
    public static class Storage
    {
        static Storage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(path))
            {
                // A missing file starts an empty list, so the other methods never see a null list
                // on first run.
                data = new List<HotelData>();
                return;
            }
            data = JsonConvert.DeserializeObject<List<HotelData>>(File.ReadAllText(path));
        }

        private static List<HotelData> data { get; set; }

        public static void AddData(HotelData item)
        {
            data.Add(item);
        }

        public static void RemoveData(Guid OrderId)
        {
            // Removes every record with that order id, including duplicates that AddData let in.
            data.RemoveAll(a => a.orderId == OrderId);
        }

        public static void Save()
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json"), JsonConvert.SerializeObject(data));
        }

        internal static HotelData GetData(Guid OrderId)
        {
            // Returns null when no record matches; with duplicates, the earliest added wins.
            return data.FirstOrDefault(a => a.orderId == OrderId);
        }

        internal static void RemoveAllData()
        {
            // Clears memory only; the file keeps its old contents until Save runs.
            data = new List<HotelData>();
        }

        internal static void SelectGuest(Guid OrderId, Guest guest)
        {
            // Only the first matching record gets the guest; an unknown order id throws
            // NullReferenceException.
            data.FirstOrDefault(a => a.orderId == OrderId).Selected = guest;
        }
    }
    public class HotelData
    {
        public Guid orderId { get; set; }
        public List<Guest> data { get; set; }
        public string Card { get; set; }
        public Guest Selected { get; set; }
        public List<string> tids { get; set; }
        public string PosName { get; set; }
    }
}
