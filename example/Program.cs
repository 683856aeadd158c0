// The start: loads the plug-ins, boots the game, then passes each typed line to the game's console.
using System.Linq;
using BepInEx.Bootstrap;

namespace LeashMe.Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.OrderBy(i => i.LoadOrder))
                System.Console.WriteLine($"Loaded {info.Metadata.Name} {info.Metadata.Version}");

            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                global::Console.instance.TryRunCommand(line.Trim());
                Host.Run(0.1f);
            }
        }
    }
}
