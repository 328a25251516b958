using System;
using UnityEngine;

namespace AnotherEntrance.Example
{
    /// <summary>
    /// The start: one landing with a host and a client, three trips through the extra entrance, then
    /// the ship leaves. The first argument is the map seed.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Session session = new Session(args.Length > 0 ? int.Parse(args[0]) : 2026);
            session.Land();
            if (session.Triggers(session.Client).Length == 0)
            {
                Console.WriteLine("The client has no extra entrance for this landing.");
                return 1;
            }
            // The client's player walks up to its hatch, 1 m off its middle, and holds interact.
            session.Walk(1, session.Triggers(session.Client)[0].transform.position + new Vector3(1f, 0f, 0f));
            session.Hold(session.Client, session.Triggers(session.Client)[0], 5f);
            session.Print("The client's player went in by the hatch");
            // Waits out the 1.2 s cooldown, then climbs the rope.
            session.Run(1.5f);
            session.Hold(session.Client, session.Triggers(session.Client)[1], 5f);
            session.Print("The client's player came out by the rope");
            session.Walk(0, session.Triggers(session.Host)[0].transform.position + new Vector3(0f, 0f, 1f));
            session.Hold(session.Host, session.Triggers(session.Host)[0], 5f);
            session.Print("The host's player went in by the hatch");
            session.Leave();
            session.End();
            return 0;
        }
    }
}
