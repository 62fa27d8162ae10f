// Stand-in for the native SyncML client engine (see Engine.cs): one sync session of the contacts
// datastore between the DB plugin and the sync server stand-in (stubs/SyncServer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using sysync_csharp;

namespace SyncEngine
{
    /// <summary>
    /// A two-way sync run step by step by SessionStep: it reads every item of the datastore
    /// through the plugin and sends them to the server (&lt;sync&gt;, items with id, status
    /// changed or unchanged, text and photo), applies the server's answer (add, replace, delete)
    /// through the plugin and sends back the local ids and texts of the items it wrote
    /// (&lt;map&gt;). Each message goes over HTTP in parts of at most MaxMessageSize bytes: a
    /// header line "session part maxsize" (part more, last or next) and a piece of the message;
    /// the server answers "ack", or "more" or "last" with a piece of its answer.
    /// </summary>
    internal class Session
    {
        private const int TargetID = 1001;
        /// <summary>
        /// The photo is the blob of field 50 of the item text (the line "50;BLOBID=50").
        /// </summary>
        private const string PhotoBlobID = "50";
        /// <summary>
        /// Photo bytes a ReadBlob call, base64 characters (a multiple of 4) a WriteBlob call.
        /// </summary>
        private const int BlockSize = 16384;
        /// <summary>
        /// Bytes of one transport message either way; the client's buffer holds 40000.
        /// </summary>
        private const int MaxMessageSize = 30000;

        public readonly Key Key = new Key("session");
        private readonly dbapi_csharp plugin;
        private readonly uint sContext;
        private readonly string datastore;
        private readonly string user;
        private readonly string password;
        private SDK_Interface_Struct cb;
        private uint dContext;
        private IEnumerator<short> steps;
        private TEngineProgressInfo progress;
        private byte[] outgoing;
        private byte[] incoming;
        private XElement answer;
        /// <summary>
        /// The map entries not yet sent. A session that ends before it sends them leaves them to
        /// the next session of the process, which sends them first, so that the server does not
        /// send those items again.
        /// </summary>
        private static readonly List<XElement> map = new List<XElement>();

        public Session(dbapi_csharp plugin, uint sContext, string datastore, SDK_Interface_Struct cb, Key profile)
        {
            this.plugin = plugin;
            this.sContext = sContext;
            this.datastore = datastore;
            this.cb = cb;
            user = Text(profile, "serverUser");
            password = Text(profile, "serverPassword");
            Key.Values["connectURI"] = Text(profile, "serverURI");
            Key.Values["contenttype"] = "application/vnd.syncml+xml";
            Key.Values["localSessionID"] = Guid.NewGuid().ToString("N");
            Key.Values["displayalert"] = "";
            steps = Run().GetEnumerator();
        }

        private static string Text(Key key, string name)
        {
            object value;
            return key.Values.TryGetValue(name, out value) ? Convert.ToString(value) : "";
        }

        /// <summary>
        /// Goes on to the next step; ABORT, SUSPEND and TRANSPFAIL end the session with
        /// LOCERR_USERABORT, LOCERR_USERSUSPEND and LOCERR_TRANSPFAIL, an error of the plugin or the
        /// server's refusal with that code.
        /// </summary>
        public ushort Step(ref short aStepCmd, ref TEngineProgressInfo aInfo)
        {
            ushort err;
            switch (aStepCmd)
            {
                case engine_defs.STEPCMD_ABORT: err = syerror.LOCERR_USERABORT; break;
                case engine_defs.STEPCMD_SUSPEND: err = syerror.LOCERR_USERSUSPEND; break;
                case engine_defs.STEPCMD_TRANSPFAIL: err = syerror.LOCERR_TRANSPFAIL; break;
                default:
                    try
                    {
                        aStepCmd = steps.MoveNext() ? steps.Current : engine_defs.STEPCMD_DONE;
                        aInfo = progress;
                        return syerror.LOCERR_OK;
                    }
                    catch (SessionException e)
                    {
                        err = e.Error;
                    }
                    catch (Exception)
                    {
                        err = syerror.LOCERR_EXCEPTION;
                    }
                    break;
            }
            steps = Enumerable.Empty<short>().GetEnumerator();
            aStepCmd = engine_defs.STEPCMD_ERROR;
            return err;
        }

        public ushort Read(byte[] aBuffer, uint aBufSize, out uint aValSize)
        {
            aValSize = 0;
            if (outgoing == null)
                return syerror.LOCERR_WRONGUSAGE;
            if (outgoing.Length > aBufSize)
                return syerror.LOCERR_BUFTOOSMALL;
            Array.Copy(outgoing, aBuffer, outgoing.Length);
            aValSize = (uint)outgoing.Length;
            outgoing = null;
            return syerror.LOCERR_OK;
        }

        public ushort Write(byte[] aBuffer, uint aValSize)
        {
            incoming = new byte[aValSize];
            Array.Copy(aBuffer, incoming, aValSize);
            return syerror.LOCERR_OK;
        }

        public ushort Close()
        {
            if (dContext != 0)
                plugin.DeleteContext(dContext);
            dContext = 0;
            return plugin.Session_DeleteContext(sContext);
        }

        private IEnumerable<short> Run()
        {
            yield return Progress(TProgressEventEnum.PEV_PREPARING, 0, 0, 0);
            Check(plugin.CreateContext(out dContext, datastore, ref cb, "", ""));
            Check(plugin.StartDataRead(dContext, "", ""));
            List<XElement> items = new List<XElement>();
            for (bool first = true; ; first = false)
            {
                ItemIDType id = new ItemIDType();
                string data;
                uint status;
                Check(plugin.ReadNextItem(dContext, ref id, out data, out status, first));
                if (status == 0)
                    break;
                items.Add(new XElement("item", new XAttribute("id", id.item), new XAttribute("status", status == 1 ? "changed" : "unchanged"), new XElement("data", data)));
            }
            for (int i = 0; i < items.Count; i++)
            {
                string photo = ReadPhoto((string)items[i].Attribute("id"));
                if (photo != null)
                    items[i].Add(new XElement("photo", photo));
                yield return Progress(TProgressEventEnum.PEV_DBAPCOUNT, i + 1, items.Count, 0);
            }
            Check(plugin.EndDataRead(dContext));

            foreach (short step in SendMap())
                yield return step;
            foreach (short step in Exchange(Message("sync", items)))
                yield return step;
            List<XElement> changes = answer.Elements().ToList();
            int[] totals = new int[3];
            Check(plugin.StartDataWrite(dContext));
            for (int i = 0; i < changes.Count; i++)
            {
                Apply(changes[i], totals);
                yield return Progress(TProgressEventEnum.PEV_RECEIVING, i + 1, changes.Count, 0);
            }
            string token;
            Check(plugin.EndDataWrite(dContext, true, out token));
            yield return Progress(TProgressEventEnum.PEV_CHANGETOTALS, totals[0], totals[1], totals[2]);

            foreach (short step in SendMap())
                yield return step;
            yield return Progress(TProgressEventEnum.PEV_SYNCEND, 0, 0, 0);
            yield return engine_defs.STEPCMD_DONE;
        }

        private short Progress(TProgressEventEnum eventType, int extra1, int extra2, int extra3)
        {
            progress = new TEngineProgressInfo { eventtype = (short)eventType, targetID = TargetID, extra1 = extra1, extra2 = extra2, extra3 = extra3 };
            return engine_defs.STEPCMD_PROGRESS;
        }

        private static void Check(ushort err)
        {
            if (err != syerror.LOCERR_OK)
                throw new SessionException(err);
        }

        /// <summary>
        /// The item's photo as base64, or null when it has none.
        /// </summary>
        private string ReadPhoto(string item)
        {
            ItemIDType id = new ItemIDType { item = item };
            MemoryStream photo = new MemoryStream();
            bool last = false;
            for (bool first = true; !last; first = false)
            {
                byte[] block = null;
                uint size = BlockSize, total;
                Check(plugin.ReadBlob(dContext, ref id, PhotoBlobID, ref block, ref size, out total, first, out last));
                if (size > 0)
                    photo.Write(block, 0, (int)size);
            }
            return photo.Length > 0 ? Convert.ToBase64String(photo.ToArray()) : null;
        }

        private void WritePhoto(ItemIDType id, string photo)
        {
            for (int at = 0; at < photo.Length; at += BlockSize)
            {
                byte[] block = Encoding.ASCII.GetBytes(photo.Substring(at, Math.Min(BlockSize, photo.Length - at)));
                plugin.WriteBlob(dContext, ref id, PhotoBlobID, block, (uint)block.Length, (uint)photo.Length, at == 0, at + BlockSize >= photo.Length);
            }
        }

        /// <summary>
        /// Applies one change of the server; an item the plugin refuses is left out (the plugin
        /// records it as a processing error). An added or replaced item goes into the map with
        /// its local id and its text as the plugin now reads it, so that the server keeps that
        /// form. totals counts added, updated and deleted items.
        /// </summary>
        private void Apply(XElement change, int[] totals)
        {
            ItemIDType id = new ItemIDType { item = (string)change.Attribute("id") };
            ItemIDType localID = new ItemIDType();
            string data = (string)change.Element("data");
            string photo = (string)change.Element("photo");
            switch (change.Name.LocalName)
            {
                case "add":
                    if (plugin.InsertItem(dContext, data, ref localID) != syerror.LOCERR_OK)
                        return;
                    totals[0]++;
                    break;
                case "replace":
                    localID = id;
                    ItemIDType updID = new ItemIDType();
                    if (plugin.UpdateItem(dContext, data, ref localID, ref updID) != syerror.LOCERR_OK)
                        return;
                    totals[1]++;
                    break;
                case "delete":
                    if (plugin.DeleteItem(dContext, ref id) == syerror.LOCERR_OK)
                        totals[2]++;
                    return;
            }
            if (photo != null)
                WritePhoto(localID, photo);
            string stored;
            if (plugin.ReadItem(dContext, ref localID, out stored) == syerror.LOCERR_OK && !string.IsNullOrEmpty(stored))
                data = stored;
            map.Add(new XElement("item", new XAttribute("id", id.item), new XAttribute("client", localID.item), new XElement("data", data)));
        }

        private IEnumerable<short> SendMap()
        {
            if (map.Count == 0)
                yield break;
            foreach (short step in Exchange(Message("map", map)))
                yield return step;
            map.Clear();
        }

        private byte[] Message(string name, IEnumerable<XElement> content)
        {
            XElement message = new XElement(name, new XAttribute("user", user), new XAttribute("password", password), content);
            MemoryStream stream = new MemoryStream();
            // Entitize keeps the "\r\n" of the item text.
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize, Encoding = new UTF8Encoding(false) }))
                message.Save(writer);
            return stream.ToArray();
        }

        /// <summary>
        /// Sends the message in parts, then asks for the parts of the answer until the last, and
        /// sets answer; a status other than 200 ends the session with that status.
        /// </summary>
        private IEnumerable<short> Exchange(byte[] message)
        {
            MemoryStream received = new MemoryStream();
            string session = Text(Key, "localSessionID");
            int room = MaxMessageSize - (session + " next " + MaxMessageSize + "\n").Length;
            string kind = null;
            for (int sent = 0; sent < message.Length || kind == "more";)
            {
                int size = Math.Min(message.Length - sent, room);
                string part = size == 0 ? "next" : sent + size < message.Length ? "more" : "last";
                byte[] header = Encoding.ASCII.GetBytes(session + " " + part + " " + MaxMessageSize + "\n");
                outgoing = new byte[header.Length + size];
                header.CopyTo(outgoing, 0);
                Array.Copy(message, sent, outgoing, header.Length, size);
                sent += size;
                incoming = null;
                yield return engine_defs.STEPCMD_SENDDATA;
                yield return engine_defs.STEPCMD_NEEDDATA;
                if (incoming == null)
                    throw new SessionException(syerror.LOCERR_TRANSPFAIL);
                int end = Array.IndexOf(incoming, (byte)'\n');
                if (end < 0)
                    throw new SessionException(syerror.LOCERR_BADCONTENT);
                kind = Encoding.ASCII.GetString(incoming, 0, end);
                received.Write(incoming, end + 1, incoming.Length - end - 1);
            }
            received.Position = 0;
            answer = XElement.Load(received);
            ushort status = (ushort)(int)answer.Attribute("status");
            if (status != 200)
                throw new SessionException(status);
        }
    }

    internal class SessionException : Exception
    {
        public readonly ushort Error;

        public SessionException(ushort error)
        {
            Error = error;
        }
    }
}
