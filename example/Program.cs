// The start: does the host's part on the Front host stand-in from stubs/ and runs HikLock
// as the host would, on a cash server or a terminal, with cashier's actions read from standard input.
using System;
using System.IO;
using Resto.Front.Api.V6;

namespace LormeDor.Front.Plugins.ACS.HikLock.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var configPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "HikLock.dll.config");
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configPath);
            var host = FrontHost.Install(Directory.GetCurrentDirectory());
            using (new HikLockPlugin())
            {
                for (var i = 0; i < host.Buttons.Count; i++)
                {
                    Console.WriteLine($"{i + 1}: {host.Buttons[i].Caption}");
                }
                Console.WriteLine("Type a button's number, pay or exit");
                string line;
                while ((line = Console.ReadLine()?.Trim()) != null && line != "exit")
                {
                    if (line == "pay")
                        host.CloseOrder(Guid.NewGuid());
                    else if (int.TryParse(line, out var number) && number >= 1 && number <= host.Buttons.Count)
                        host.Buttons[number - 1].Action(null, null, null);
                }
            }
        }
    }
}
