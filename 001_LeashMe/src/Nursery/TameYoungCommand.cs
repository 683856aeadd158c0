/*
 * Adds a console command that spawns tamed young animals in front of the local player. A prefab
 * counts as young when it has both a Growup and a Character component, and that same test filters
 * both the tab-completion list and the prefab named in Run.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace LeashMe.Nursery
{
  // Test command: spawns tamed young animals in front of the player.
  internal class TameYoungCommand : ConsoleCommand
  {
    public override string Name => "leashme_young";
    public override string Help => "leashme_young <prefab> [count] [level] - spawn tamed young animals (test only)";

    public static void Register()
    {
      CommandManager.Instance.AddConsoleCommand(new TameYoungCommand());
    }

    public override List<string> CommandOptionList()
    {
      // The young animal prefab names, sorted
      if (!ZNetScene.instance)
      {
        // Before the scene exists there are no prefabs to offer.
        return new List<string>();
      }
      return ZNetScene.instance.m_prefabs
        .Where(IsYoung)
        .Select(p => p.name)
        .OrderBy(n => n)
        .ToList();
    }

    public override void Run(string[] args)
    {
      if (args.Length < 1 || args.Length > 3)
      {
        Print(Help);
        return;
      }
      int count = 1;
      int level = 1;
      // && binds tighter than ||, so an argument is parsed only when present, and an absent one
      // keeps its default of 1. For example, "<prefab> 3" gives count 3 and level 1, while a count
      // of 0 is rejected.
      if (args.Length >= 2 && !int.TryParse(args[1], out count) || args.Length == 3 && !int.TryParse(args[2], out level) || count < 1 || level < 1)
      {
        Print(Help);
        return;
      }

      Player player = Player.m_localPlayer;
      GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[0]) : null;
      if (!player || !prefab || !IsYoung(prefab))
      {
        Print($"No young animal prefab '{args[0]}' or no player.");
        return;
      }

      Transform self = player.transform;
      for (int i = 0; i < count; i++)
      {
        // A flat offset of up to 0.5 keeps the spawns from stacking on one spot. They land 2 ahead
        // of the player and 1 up.
        Vector3 jitter = Random.insideUnitSphere * 0.5f;
        jitter.y = 0f;
        Character spawned = Object.Instantiate(prefab, self.position + self.forward * 2f + jitter + Vector3.up, Quaternion.identity)
          .GetComponent<Character>();
        spawned.SetTamed(true);
        spawned.SetLevel(level);
      }
      Print($"Spawned {count} tamed {prefab.name} (level {level}).");
    }

    private static bool IsYoung(GameObject prefab)
    {
      return prefab.GetComponent<Growup>() && prefab.GetComponent<Character>();
    }

    private static void Print(string text)
    {
      // Output goes to the console when it exists and always to the log.
      Console.instance?.AddString(text);
      Jotunn.Logger.LogInfo(text);
    }
  }
}
