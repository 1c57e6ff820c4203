// The host's part: loads the plug-ins, runs the frames and takes one command a line.
//   dotnet run --project examples/Host -- --root DIR --role menu|host|server [--port N]
//   dotnet run --project examples/Host -- --root DIR --role client --connect 127.0.0.1:N --id NAME
// Commands: press KEY, screen, click N, type N TEXT, quit.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using Lawspeaker;
using Stubs;
using UnityEngine;

string root = ".";
string role = "host";
int port = 2456;
string connect = "127.0.0.1:2456";
string id = "player";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--root") root = args[i + 1];
    else if (args[i] == "--role") role = args[i + 1];
    else if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--connect") connect = args[i + 1];
    else if (args[i] == "--id") id = args[i + 1];
}

Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
FrameRunner runner = new FrameRunner(role);
if (role == "host" || role == "server") Network.Listen(port, Path.Combine(root, "adminlist.txt"));
else if (role == "client") Network.Connect(connect, id);
runner.Load(typeof(LawspeakerPlugin));
string plugins = Path.Combine(root, "BepInEx", "plugins");
if (Directory.Exists(plugins))
{
    foreach (string dll in Directory.GetFiles(plugins, "*.dll"))
    {
        foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
        {
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract) runner.Load(type);
        }
    }
}

// Commands are read on their own thread and taken one a frame, so each acts on a fresh frame.
BlockingCollection<string> commands = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

while (true)
{
    string command = commands.TryTake(out string taken) ? taken.Trim() : "";
    string[] words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    string verb = words.Length > 0 ? words[0] : "";
    if (verb == "quit") break;
    if (verb == "press" && words.Length > 1) Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
    else if (verb == "click" && words.Length > 1) GUI.Click(int.Parse(words[1]));
    else if (verb == "type" && words.Length > 1) GUI.Type(int.Parse(words[1]), words.Length > 2 ? words[2] : "");
    else if (verb.Length > 0 && verb != "screen") System.Console.WriteLine("Commands: press KEY, screen, click N, type N TEXT, quit.");
    runner.Frame();
    if (verb == "screen")
    {
        bool takesInput = Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
        System.Console.WriteLine("-- role " + role + ", cursor " + ZCursor.LockState + ", character takes input: "
            + (Player.m_localPlayer == null ? "no character" : takesInput ? "yes" : "no"));
        foreach (string line in GUI.Lines) System.Console.WriteLine(line);
        System.Console.WriteLine("--");
    }
    Thread.Sleep(33);
}
runner.Quit();
