// The host's part: loads the plug-in into a small level and runs frames, printing what happens.
// Options: --seconds N, --key KEY@T (press KEY at second T; may repeat), --chaos M (ChaosMod active, multiplier M).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

float seconds = 440f;
var keys = new List<(KeyCode key, int frame)>();
// Arguments are read in pairs, so a last option with no value is ignored. An unknown option is
// skipped together with its value.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string value = args[i + 1];
    if (args[i] == "--seconds") seconds = float.Parse(value, CultureInfo.InvariantCulture);
    else if (args[i] == "--key") keys.Add((Enum.Parse<KeyCode>(value.Split('@')[0]), (int)(float.Parse(value.Split('@')[1], CultureInfo.InvariantCulture) * Level.FramesPerSecond)));
    else if (args[i] == "--chaos") (ChaosMod.ChaosPlugin.Active, ChaosMod.ChaosPlugin.Multiplier) = (true, float.Parse(value, CultureInfo.InvariantCulture));
}

Level.Start();
string shown = null;
for (int frame = 1; frame <= seconds * Level.FramesPerSecond; frame++)
{
    float second = (float)frame / Level.FramesPerSecond;   // since the level began
    foreach (var press in keys.Where(k => k.frame == frame))
    {
        Console.WriteLine($"[Host] {press.key} pressed at {second:F1}s");
        // Pressing before the frame runs makes Input.GetKeyDown report the key during that frame
        // only.
        Input.Press(press.key);
    }
    // This is one frame: 0.02*50+0.5 = 1.5 truncates to 1.
    Level.Run(1f / Level.FramesPerSecond);
    // Once a second, each agent's distance to the player is printed with the scale of the first
    // renderer named Quad.
    if (frame % Level.FramesPerSecond == 0)
        foreach (var spider in UnityEngine.Object.FindObjectsOfType<NavMeshAgent>())
        {
            var size = UnityEngine.Object.FindObjectsOfType<Renderer>().First(r => r.name == "Quad").transform.localScale;
            float distance = Vector3.Distance(spider.transform.position, PlayerAvatar.instance.playerTransform.position);
            Console.WriteLine($"[Host] {second:F0}s: spider {distance:F1}m away, {size.x:F2}m x {size.y:F2}m");
        }
    var image = UnityEngine.Object.FindObjectsOfType<RawImage>().FirstOrDefault();
    string now = image ? $"full-screen picture {image.texture?.width}x{image.texture?.height} on a {Screen.width}x{Screen.height} screen, uvRect {image.uvRect}" : null;
    // A line is printed only on a change: when the picture appears, when its size or uvRect
    // changes, and when it goes.
    if (now != shown) Console.WriteLine($"[Host] {second:F1}s: " + (now ?? "full-screen picture gone"));
    shown = now;
}
