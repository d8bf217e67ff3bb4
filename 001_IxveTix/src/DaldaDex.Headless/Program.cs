using HeadlessPlatform;

namespace DaldaDex.Headless;

/// <summary>
/// Starts the app headless and does the phone's part: prints what the screen shows and runs until
/// the app quits or is stopped. Options: --data folder (the app's files), --server url (the local
/// services), --nmea file (what the GPS stand-ins replay). Commands read from the console: tap
/// text, type placeholder=text, back, answer text (the next alert/sheet/prompt answer), gps lat lon
/// [alt], quit.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        if (args.FirstOrDefault() == "--test")
        {
            HeadlessApp.RunTest(args.Skip(1).ToArray());
            return;
        }

        string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        Phone.NmeaFile = Plugin.BLE.SimulatedReceiver.NmeaFile = Option("--nmea");
        var app = Start(Option("--data") ?? "data", Option("--server") ?? "http://127.0.0.1:5080");
        Console.CancelKeyPress += (s, e) =>
        {
            e.Cancel = true;
            app.Stop();
            Environment.Exit(0);
        };
        new Thread(() => ReadCommands(app)) { IsBackground = true }.Start();
        app.Exited.Wait();
        app.Stop();
    }

    /// <summary>
    /// The start that the console and the tests share: the app on the data folder, talking to the
    /// local services at serverUrl.
    /// </summary>
    public static HeadlessApp Start(string dataFolder, string serverUrl)
    {
        IxveTix.ServiceUrls.Override = serverUrl;
        return HeadlessApp.Start(dataFolder, MauiProgram.CreateMauiApp);
    }

    static void ReadCommands(HeadlessApp app)
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Trim().Split(' ', 2);
            try
            {
                switch (words[0])
                {
                    case "tap": app.Tap(words[1]); break;
                    case "type":
                        var input = words[1].Split('=', 2);
                        app.Type(input[0], input[1]);
                        break;
                    case "back": app.Back(); break;
                    case "answer": Answers.Enqueue(words[1]); break;
                    case "gps":
                        var n = words[1].Split(' ').Select(w => double.Parse(w, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                        HeadlessGps.Move(n[0], n[1], n.Length > 2 ? n[2] : null);
                        break;
                    case "quit": app.OnUi(() => Application.Current.Quit()); break;
                    default: Console.WriteLine("commands: tap <text>, type <placeholder>=<text>, back, answer <text>, gps <lat> <lon> [alt], quit"); break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
