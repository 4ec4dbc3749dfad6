/*
 * Fetches named configuration values over HTTP. Callers register name prefixes, and Update sends
 * all of them in one GET to ApiUrl/bits, then merges the returned name-to-value map into _bits.
 * Each collection is locked on its own, so registration and updates may run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Eldelin {
    /// <summary>
    /// Configuration bits from the maker's service, asked for by name prefix.
    /// </summary>
    public static class Bits {
        static List<string> _prefixes = new List<string>();
        static Dictionary<string, string> _bits = new Dictionary<string, string>();
        /// <summary>
        /// A single shared client, which Registration also uses for its posts.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// The maker's services, or the server given as -apiurl=URL.
        /// </summary>
        internal static string ApiUrl {
            get { return (EldelinCommandLine.Get("apiurl") ?? "https://api.torvolix.com").TrimEnd('/'); }
        }

        public static void
        AddRequestPrefix(string prefix)
        {
            lock(_prefixes)
                _prefixes.Add(prefix);
        }

        public static async Task
        Update()
        {
            string query;
            lock(_prefixes)
                query = string.Join("&", _prefixes.Select(p => "prefix=" + Uri.EscapeDataString(p)));

            var json = await Http.GetStringAsync(ApiUrl + "/bits?" + query);
            var bits = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

            lock(_bits) {
                // A returned value overwrites the old value of the same name. Names absent from a
                // reply keep their earlier values.
                foreach(var kv in bits)
                    _bits[kv.Key] = kv.Value;
            }
        }
    }
}
