using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace LeashMe;

/// <summary>
/// Console command that poses the coil or hanging variant on all wall or floor
/// leash stands:
///   leashme_stand &lt;wall|floor&gt; &lt;coil|hanging&gt;
///     [px py pz rx ry rz scale [sx sy sz]]
///
/// Position, rotation and uniform scale are set on the variant; the optional last
/// three values scale the 'stretch' node above it, otherwise it is reset to base size.
/// Without numbers it only prints the current values.
/// </summary>
internal class StandPoseCommand : ConsoleCommand
{
    public override string Name => "leashme_stand";

    public override string Help => $"{Name} <wall|floor> <coil|hanging> [px py pz rx ry rz scale [sx sy sz]]";

    // Node between the visual item and the variant; its scale stretches the variant.
    private const string StretchName = "stretch";

    public static void Register()
    {
        CommandManager.Instance.AddConsoleCommand(new StandPoseCommand());
    }

    public override void Run(string[] args)
    {
        // Accepted argument counts: 2 only prints, 9 sets the pose, 12 also sets the stretch. Any
        // other count or name prints the help.
        if (args.Length is not (2 or 9 or 12) || args[0] is not ("wall" or "floor") || args[1] is not ("coil" or "hanging"))
        {
            Print(Help);
            return;
        }

        // Ten slots hold up to seven pose values and three stretch values. Unused slots stay zero
        // and are not read.
        float[] values = new float[10];
        for (int i = 0; i < args.Length - 2; i++)
        {
            // Invariant culture makes "0.5" parse the same on every system locale.
            if (!float.TryParse(args[2 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
            {
                Print($"Not a number: '{args[2 + i]}'.");
                return;
            }
        }

        bool wall = args[0] == "wall";
        int posed = 0;
        foreach (ItemStand stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None)
            .Where(s => s.m_visualItem && LeashItem.IsWallStand(s) == wall))
        {
            Transform[] transforms = stand.m_visualItem.GetComponentsInChildren<Transform>(true);
            Transform pose = transforms.FirstOrDefault(t => t.name == args[1]);
            // A stand needs both variants, because the chosen one is shown and the other hidden.
            // Stands with only one are skipped.
            Transform other = transforms.FirstOrDefault(t => t.name == (args[1] == "coil" ? "hanging" : "coil"));
            if (!pose || !other)
                continue;

            pose.gameObject.SetActive(true);
            other.gameObject.SetActive(false);

            // A hanging pose with a single child is the stretch node itself; a pose
            // sitting directly on the visual item gets a new stretch node.
            Transform stretch = pose.parent;
            if (args[1] == "hanging" && pose.childCount == 1)
            {
                stretch = pose;
                pose = pose.GetChild(0);
            }
            else if (stretch == stand.m_visualItem.transform)
            {
                stretch = new GameObject(StretchName).transform;
                stretch.SetParent(stand.m_visualItem.transform, false);
                pose.SetParent(stretch, false);
            }

            // With only 2 arguments nothing is written. Objects are still shown or hidden and a
            // stretch node may still be inserted.
            if (args.Length >= 9)
            {
                pose.localPosition = new Vector3(values[0], values[1], values[2]);
                pose.localEulerAngles = new Vector3(values[3], values[4], values[5]);
                pose.localScale = Vector3.one * values[6];

                stretch.localScale = args.Length == 12
                    ? new Vector3(values[7], values[8], values[9])
                    : Vector3.one;
            }

            // Only the first posed stand prints its values. The rest are only counted.
            if (posed++ == 0)
            {
                Vector3 p = pose.localPosition;
                Vector3 r = pose.localEulerAngles;
                Vector3 size = stretch.localScale;
                Print(FormattableString.Invariant($"{args[0]} {args[1]}: pos {p.x:F3} {p.y:F3} {p.z:F3}, rot {r.x:F0} {r.y:F0} {r.z:F0}, scale {pose.localScale.x:F2}, stretch {size.x:F2} {size.y:F2} {size.z:F2}"));
            }
        }

        Print($"{args[0]} {args[1]}: {posed} leash stands.");
    }

    private static void Print(string text)
    {
        Console.instance?.AddString(text);
        Jotunn.Logger.LogInfo(text);
    }
}
