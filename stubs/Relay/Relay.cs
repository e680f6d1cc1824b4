// Stand-in for RemoteOne's relay server, which can't be had here: a small HttpListener program on
// loopback, everything in memory. It issues codes at /api/new and passes events between the host
// (RemoteOne) and viewers (the helper's web page, here only its API), as the README describes.
// Run: mono Relay.exe PORT. The tests start it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RemoteOne.Stubs
{
    public class Relay
    {
        private class Room
        {
            public string Secret;
            public string Pw = "";
            public byte[] Frame;
            /// <summary>Counts the host's polls: only the latest takes events, since an earlier one may belong to a host that has gone.</summary>
            public int Polls;
            public List<object> Events = new List<object>();
            public Dictionary<string, Viewer> Viewers = new Dictionary<string, Viewer>();
        }

        private class Viewer
        {
            public bool Approved;
            public List<object> Events = new List<object>();
        }

        private class Refused : Exception
        {
            public readonly int Status;
            public Refused(int status) : base("HTTP " + status) { Status = status; }
        }

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// One lock for all state; long polls wait on it and every new event wakes them.
        /// </summary>
        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        private readonly Random rnd = new Random();

        public Relay(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            new Relay(port).Start();
            Console.WriteLine("relay on http://127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Start again resumes with the same codes; a new Relay on the port is a restarted server
        /// that has forgotten them.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (rooms) Monitor.PulseAll(rooms);
        }

        private void Handle(HttpListenerContext c)
        {
            int status = 200;
            string type = "application/json";
            object reply;
            try
            {
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    c.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                lock (rooms)
                    reply = Route(c.Request.Url.AbsolutePath, c.Request.QueryString, body, ref type);
            }
            catch (Exception e)
            {
                status = e is Refused ? ((Refused)e).Status : 400;
                reply = new Dictionary<string, object> { { "error", e.Message } };
            }
            try
            {
                byte[] outp = reply as byte[] ?? Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
                c.Response.StatusCode = status;
                c.Response.ContentType = type;
                c.Response.ContentLength64 = outp.Length;
                c.Response.OutputStream.Write(outp, 0, outp.Length);
                c.Response.Close();
            }
            catch { }
        }

        private object Route(string path, System.Collections.Specialized.NameValueCollection q, byte[] body, ref string type)
        {
            var ok = new Dictionary<string, object>();
            if (path == "/api/new")
            {
                string code;
                do code = rnd.Next(10000000, 100000000).ToString(); while (rooms.ContainsKey(code));
                string secret = Guid.NewGuid().ToString("N");
                rooms[code] = new Room { Secret = secret };
                return new Dictionary<string, object> { { "code", code }, { "secret", secret } };
            }
            if (path == "/api/host/frame")
            {
                Host(q["code"], q["secret"]).Frame = body;
                return ok;
            }
            if (path == "/api/view/frame")
            {
                Room r = Find(q["code"]);
                if (!View(r, q["id"]).Approved) throw new Refused(403);
                if (r.Frame == null) throw new Refused(404);
                type = "image/jpeg";
                return r.Frame;
            }
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
            string t = Str(d, "t");
            switch (path)
            {
                case "/api/host/poll":
                {
                    Room r = Host(Str(d, "code"), Str(d, "secret"));
                    int me = ++r.Polls;
                    Monitor.PulseAll(rooms);
                    return Wait(r.Events, () => r.Polls == me);
                }
                case "/api/host/send":
                {
                    Room r = Host(Str(d, "code"), Str(d, "secret"));
                    if (t == "pw") r.Pw = Str(d, "pw");
                    else if (t == "bye") { if (true.Equals(d["revoke"])) rooms.Remove(Str(d, "code")); }
                    else
                    {
                        Viewer v = View(r, Str(d, "id"));
                        if (t != "offer") v.Approved = t == "approve";
                        var ev = new Dictionary<string, object> { { "t", t } };
                        if (t == "offer") ev["sdp"] = Str(d, "sdp");
                        Push(v.Events, ev);
                    }
                    return ok;
                }
                case "/api/view/join":
                {
                    Room r = Find(Str(d, "code"));
                    if (r.Pw.Length > 0 && Str(d, "pw") != r.Pw) throw new Refused(403);
                    string id = Guid.NewGuid().ToString("N");
                    r.Viewers[id] = new Viewer();
                    Push(r.Events, new Dictionary<string, object> { { "t", "join" }, { "id", id }, { "pw", r.Pw.Length > 0 } });
                    return new Dictionary<string, object> { { "id", id } };
                }
                case "/api/view/poll":
                    return Wait(View(Find(Str(d, "code")), Str(d, "id")).Events, () => true);
                case "/api/view/send":
                {
                    Room r = Find(Str(d, "code"));
                    View(r, Str(d, "id"));
                    if (t == "leave") r.Viewers.Remove(Str(d, "id"));
                    d.Remove("code");
                    Push(r.Events, d);
                    return ok;
                }
            }
            throw new Refused(404);
        }

        private Room Find(string code)
        {
            Room r;
            if (code == null || !rooms.TryGetValue(code, out r)) throw new Refused(404);
            return r;
        }

        private Room Host(string code, string secret)
        {
            Room r = Find(code);
            if (r.Secret != secret) throw new Refused(403);
            return r;
        }

        private static Viewer View(Room r, string id)
        {
            Viewer v;
            if (id == null || !r.Viewers.TryGetValue(id, out v)) throw new Refused(404);
            return v;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        private void Push(List<object> events, object ev)
        {
            events.Add(ev);
            Monitor.PulseAll(rooms);
        }

        /// <summary>
        /// Called with the lock held: waits up to 20 s for events, then hands them over while this
        /// poll is still the latest.
        /// </summary>
        private object Wait(List<object> events, Func<bool> latest)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (events.Count == 0 && listener.IsListening && latest())
            {
                int ms = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (ms <= 0) break;
                Monitor.Wait(rooms, ms);
            }
            var got = new List<object>();
            if (latest())
            {
                got.AddRange(events);
                events.Clear();
            }
            return new Dictionary<string, object> { { "events", got } };
        }
    }
}
