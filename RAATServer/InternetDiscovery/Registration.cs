/*
 * Sends descriptions of devices and services as JSON posts to ApiUrl/discovery/device and
 * ApiUrl/discovery/service. Send records each body in _latest under its kind and key, so a later
 * call for the same device, or the same device and type, replaces the earlier entry. The post is
 * then started without waiting. Its outcome is checked in a continuation, which logs a warning on
 * an error, a cancellation or a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Eldelin.InternetDiscovery {
    /// <summary>
    /// Announces devices and services to the maker's discovery service. Called on timer threads:
    /// sends without blocking and logs a failure instead of throwing it.
    /// </summary>
    public static class Registration {
        static Dictionary<string, string> _latest = new Dictionary<string, string>();

        public static void
        AddOrUpdateDevice(string id, string[] addrs, Base.JDictionary props)
        {
            Send("device", id, new Dictionary<string, object> {
                { "id", id },
                { "addrs", addrs },
                { "props", props },
            });
        }

        public static void
        AddOrUpdateService(string deviceid, string type, string[] endpoints, Base.JDictionary props, Base.JDictionary protocolprops)
        {
            // The key joins the device id and the type with a space. For example, d1 and audio
            // give "d1 audio".
            Send("service", deviceid + " " + type, new Dictionary<string, object> {
                { "deviceId", deviceid },
                { "type", type },
                { "endpoints", endpoints },
                { "props", props },
                { "protocolProps", protocolprops },
            });
        }

        static void
        Send(string kind, string key, Dictionary<string, object> body)
        {
            try {
                var json = JsonSerializer.Serialize(body);
                lock(_latest)
                    _latest[kind + " " + key] = json;

                var url = Bits.ApiUrl + "/discovery/" + kind;
                // The task is not awaited, so the caller returns at once, and HTTP failures show
                // up only in the continuation.
                Bits.Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).ContinueWith(t => {
                    // t.Exception is an AggregateException. GetBaseException unwraps it to the
                    // innermost cause, whose message is logged.
                    if(t.Exception != null)
                        Debug.WriteWarning("[InternetDiscovery] registering {0} {1} failed: {2}", kind, key, t.Exception.GetBaseException().Message);
                    else if(t.IsCanceled)
                        Debug.WriteWarning("[InternetDiscovery] registering {0} {1} timed out", kind, key);
                    else if(!t.Result.IsSuccessStatusCode)
                        Debug.WriteWarning("[InternetDiscovery] registering {0} {1} failed: {2}", kind, key, (int)t.Result.StatusCode);
                });
            }
            catch(Exception e) {
                // Catches errors raised before the post starts, such as a serialization failure or
                // an invalid URL.
                Debug.WriteWarning("[InternetDiscovery] registering {0} {1} failed: {2}", kind, key, e.Message);
            }
        }
    }
}
