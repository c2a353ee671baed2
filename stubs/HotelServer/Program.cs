/*
 * Starts the hotel server stand-in: HotelServer [prefix] [guests file] [api key]; the defaults match
 * the plug-in's server setting and the guests.json beside the program.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace HotelServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8085/";
            var file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guests.json");
            using (new HotelServer(prefix, JArray.Parse(File.ReadAllText(file)), args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine($"Hotel server stand-in listening on {prefix}; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
