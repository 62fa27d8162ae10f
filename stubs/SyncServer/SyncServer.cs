// Stand-in for the SyncML sync server the client syncs its contacts with. The real server cannot
// be had here, so this small HTTP program answers the engine stand-in (stubs/SyncEngine) over a
// folder of contacts: <id>.txt holds a contact in the engine's item text, <id>.jpg its photo, and
// known.ids the ids the client knows. A person may add, edit or delete item files between syncs.
// Usage: SyncServer.exe <http://127.0.0.1:port/path/> <folder> <user> <password>
// It prints one line a request or action and runs until it is killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SyncServer
{
    public static class Program
    {
        private class Exchange
        {
            public MemoryStream Request = new MemoryStream();
            public byte[] Answer;
            public int Sent;
        }

        private static string folder;
        private static string user;
        private static string password;
        private static readonly Dictionary<string, Exchange> exchanges = new Dictionary<string, Exchange>();

        public static void Main(string[] args)
        {
            folder = args[1];
            user = args[2];
            password = args[3];
            Directory.CreateDirectory(folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0] + " over " + Path.GetFullPath(folder));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    byte[] answer = Handle(body.ToArray());
                    context.Response.ContentType = "application/vnd.syncml+xml";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine("bad request: " + e.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// One part of a message: a header line "session part maxsize" and a piece of the message.
        /// Part "more" is answered "ack"; after part "last" the message is answered, in pieces of
        /// at most maxsize bytes ("more" while pieces remain, which the client asks for with part
        /// "next", then "last").
        /// </summary>
        private static byte[] Handle(byte[] body)
        {
            int end = Array.IndexOf(body, (byte)'\n');
            string[] header = Encoding.ASCII.GetString(body, 0, end).Split(' ');
            Console.WriteLine("request " + string.Join(" ", header) + " of " + body.Length + " bytes");
            Exchange exchange;
            if (!exchanges.TryGetValue(header[0], out exchange))
                exchanges[header[0]] = exchange = new Exchange();
            exchange.Request.Write(body, end + 1, body.Length - end - 1);
            if (header[1] == "more")
                return Encoding.ASCII.GetBytes("ack\n");
            if (header[1] == "last")
            {
                exchange.Request.Position = 0;
                exchange.Answer = ToBytes(Answer(XElement.Load(exchange.Request)));
                exchange.Request = new MemoryStream();
                exchange.Sent = 0;
            }
            int size = Math.Min(exchange.Answer.Length - exchange.Sent, int.Parse(header[2]) - 5);
            string part = exchange.Sent + size < exchange.Answer.Length ? "more" : "last";
            byte[] answer = new byte[part.Length + 1 + size];
            Encoding.ASCII.GetBytes(part + "\n").CopyTo(answer, 0);
            Array.Copy(exchange.Answer, exchange.Sent, answer, part.Length + 1, size);
            exchange.Sent += size;
            if (part == "last")
                exchanges.Remove(header[0]);
            return answer;
        }

        private static byte[] ToBytes(XElement message)
        {
            MemoryStream stream = new MemoryStream();
            // Entitize keeps the "\r\n" of the item text.
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize, Encoding = new UTF8Encoding(false) }))
                message.Save(writer);
            return stream.ToArray();
        }

        private static XElement Answer(XElement request)
        {
            if ((string)request.Attribute("user") != user || (string)request.Attribute("password") != password)
            {
                Console.WriteLine("refused user " + (string)request.Attribute("user"));
                return new XElement("answer", new XAttribute("status", 401));
            }
            return request.Name == "sync" ? Sync(request) : Map(request);
        }

        /// <summary>
        /// Stores the client's new and changed items, answers an unchanged item with the server's
        /// copy when that differs, deletes what the client knew and no longer sends, tells the
        /// client to delete what it knew and the server no longer holds, and sends what is new on
        /// the server.
        /// </summary>
        private static XElement Sync(XElement request)
        {
            HashSet<string> known = Known();
            HashSet<string> seen = new HashSet<string>();
            XElement answer = new XElement("answer", new XAttribute("status", 200));
            foreach (XElement item in request.Elements("item"))
            {
                string id = (string)item.Attribute("id");
                string data = (string)item.Element("data");
                if ((string)item.Attribute("status") == "changed" || !known.Contains(id))
                {
                    File.WriteAllText(TextPath(id), data);
                    if (item.Element("photo") != null)
                        File.WriteAllBytes(PhotoPath(id), Convert.FromBase64String((string)item.Element("photo")));
                    else
                        File.Delete(PhotoPath(id));
                    Console.WriteLine("stored " + id);
                    seen.Add(id);
                }
                else if (!File.Exists(TextPath(id)))
                {
                    answer.Add(new XElement("delete", new XAttribute("id", id)));
                    Console.WriteLine("delete " + id + " sent");
                }
                else
                {
                    if (ReadText(id) != data)
                    {
                        answer.Add(Item("replace", id));
                        Console.WriteLine("replace " + id + " sent");
                    }
                    seen.Add(id);
                }
            }
            foreach (string id in known.Where(id => !seen.Contains(id) && File.Exists(TextPath(id))))
            {
                File.Delete(TextPath(id));
                File.Delete(PhotoPath(id));
                Console.WriteLine("deleted " + id);
            }
            foreach (string id in Directory.GetFiles(folder, "*.txt").Select(Path.GetFileNameWithoutExtension).Where(id => !seen.Contains(id)))
            {
                answer.Add(Item("add", id));
                Console.WriteLine("add " + id + " sent");
            }
            File.WriteAllLines(KnownPath, seen);
            return answer;
        }

        /// <summary>
        /// Takes the ids and texts of the items the client wrote: an added item is renamed to the
        /// client's new id, and each keeps its text as the client now holds it.
        /// </summary>
        private static XElement Map(XElement request)
        {
            HashSet<string> known = Known();
            foreach (XElement item in request.Elements("item"))
            {
                string id = (string)item.Attribute("id");
                string newID = (string)item.Attribute("client");
                if (newID != id && File.Exists(TextPath(id)))
                {
                    File.Move(TextPath(id), TextPath(newID));
                    if (File.Exists(PhotoPath(id)))
                        File.Move(PhotoPath(id), PhotoPath(newID));
                    Console.WriteLine("renamed " + id + " to " + newID);
                }
                File.WriteAllText(TextPath(newID), (string)item.Element("data"));
                known.Add(newID);
            }
            File.WriteAllLines(KnownPath, known);
            return new XElement("answer", new XAttribute("status", 200));
        }

        private static XElement Item(string name, string id)
        {
            XElement item = new XElement(name, new XAttribute("id", id), new XElement("data", ReadText(id)));
            if (File.Exists(PhotoPath(id)))
                item.Add(new XElement("photo", Convert.ToBase64String(File.ReadAllBytes(PhotoPath(id)))));
            return item;
        }

        /// <summary>
        /// The item text with "\r\n" between lines, also when a person saved the file with "\n".
        /// </summary>
        private static string ReadText(string id)
        {
            return File.ReadAllText(TextPath(id)).Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private static HashSet<string> Known()
        {
            return new HashSet<string>(File.Exists(KnownPath) ? File.ReadAllLines(KnownPath) : new string[0]);
        }

        private static string KnownPath { get { return Path.Combine(folder, "known.ids"); } }
        private static string TextPath(string id) { return Path.Combine(folder, id + ".txt"); }
        private static string PhotoPath(string id) { return Path.Combine(folder, id + ".jpg"); }
    }
}
