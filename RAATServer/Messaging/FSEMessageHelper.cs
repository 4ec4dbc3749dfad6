using System;
using System.IO;
using System.Text;

namespace Eldelin.Messaging
{
    static class FSEMessageHelper
    {
        /// <summary>
        /// Writes the message's type name, then each public property's name and value.
        /// </summary>
        public static void EncodeBinaryMessageToStream(object message, Stream s)
        {
            using (var w = new BinaryWriter(s, Encoding.UTF8, true))
            {
                w.Write(message.GetType().FullName);
                foreach (var p in message.GetType().GetProperties())
                {
                    w.Write(p.Name);
                    w.Write(Convert.ToString(p.GetValue(message)) ?? "");
                }
            }
        }
    }
}
