// The host's part: links SOLNOTECHelvar to a router and drives the lights from typed lines.
// dotnet run --project example -- HOST [PORT] [trace]
using System;
using System.Linq;
using SOLNOTEC.Device.Helvar;

namespace HelvarExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no arguments the host is an empty string, and it goes to Link unchanged.
            string host = args.Length > 0 ? args[0] : string.Empty;
            // A port that is not a number makes int.Parse throw before anything is linked.
            int port = args.Length > 1 ? int.Parse(args[1]) : SOLNOTECHelvar.defaultPort;
            // The word trace is looked for among all arguments, not at a fixed position.
            bool trace = args.Contains(@"trace");

            SOLNOTECHelvar helvar = new SOLNOTECHelvar();
            if (trace)
                helvar.setConsole(Console.WriteLine);
            helvar.onAdd = light => Console.WriteLine(@"add " + light);
            helvar.onUpdate = light => Console.WriteLine(@"update " + light);
            helvar.onBegin = () => Console.WriteLine(@"begin");
            helvar.onEnd = () => Console.WriteLine(@"end");
            helvar.onError = error => Console.WriteLine(@"error " + error);
            helvar.onInvalidIP = () => Console.WriteLine(@"invalid IP");
            helvar.onException = (where, ex) => Console.WriteLine(@"exception " + where + @": " + ex.Message);
            // trace also goes to Link as its third argument. Every handler above is assigned
            // before this call, so none is unset while Link runs.
            Console.WriteLine(@"linked: " + helvar.Link(host, port, trace));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces count as one separator. An empty line gives no words, so the
                // switch gets null and prints the help line.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The second word is matched exactly against each light's BusAddress. light is
                // null when that word is missing or nothing matches, and it is looked up for every
                // command, whether used or not.
                HelvarLight light = words.Length > 1 ? helvar.Lights.FirstOrDefault(x => x.BusAddress == words[1]) : null;
                switch (words.FirstOrDefault())
                {
                    case @"list":
                        helvar.Lights.ForEach(x => Console.WriteLine(x));
                        foreach (var members in helvar.Groups)
                            Console.WriteLine(@"group " + members.Key + @": " + string.Join(@" ", members.Value));
                        break;
                    case @"on":
                        // An unknown address does nothing here; the check after the switch reports
                        // it.
                        light?.setOn();
                        break;
                    case @"off":
                        light?.setOff();
                        break;
                    case @"level":
                        if (light != null && words.Length > 2)
                        {
                            light.I = double.Parse(words[2]) / 100.0;
                            light.setI();
                        }
                        break;
                    case @"read":
                        // The address goes to readLevel as typed, or null when missing, with no
                        // lookup in Lights.
                        helvar.readLevel(words.ElementAtOrDefault(1));
                        break;
                    case @"group":
                        // A missing or non-integer group number is ignored without a message.
                        if (int.TryParse(words.ElementAtOrDefault(1), out int group))
                            helvar.readGroup(group);
                        break;
                    case @"refresh":
                        helvar.refresh();
                        break;
                    case @"quit":
                        // quit returns from Main here, so the Dispose after the loop runs only
                        // when standard input ends.
                        helvar.Dispose();
                        return;
                    default:
                        Console.WriteLine(@"list | on ADDRESS | off ADDRESS | level ADDRESS PERCENT | read ADDRESS | group N | refresh | quit");
                        break;
                }
                // Only on, off and level report a missing light: on 9.9.9 with no such address
                // prints no light 9.9.9.
                if (light == null && new[] { @"on", @"off", @"level" }.Contains(words.FirstOrDefault()))
                    Console.WriteLine(@"no light " + words.ElementAtOrDefault(1));
            }
            helvar.Dispose();
        }
    }
}
