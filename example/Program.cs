// The example host: does what BepInEx and the game do for the plug-in (lays out a shop and a
// level on the stand-ins, adds Plugin as BepInEx does, runs the frames) and reads the player's
// commands from standard input.
using System;
using System.Globalization;
using System.Linq;
using MyRepoMod;
using UnityEngine;

/// <summary>
/// Everything runs on one thread: each command acts through HostDriver, then Step advances
/// simulated frames and prints a report at each new whole second.
/// </summary>
internal static class Program
{
    /// <summary>
    /// A fixed 60 Hz step, so wait 1 runs 60 frames.
    /// </summary>
    private const float Frame = 1f / 60f;
    private const string Help = "commands: E, X, N, look orange|black|white, say WORD, shout, wait SECONDS";
    private static Scenes.Level _level;
    /// <summary>
    /// Unscaled time until which the microphone plays a tone; the start value of -1 keeps it silent
    /// from the first frame.
    /// </summary>
    private static float _shoutUntil = -1f;
    private static float _nextReport;

    private static void Main()
    {
        // A fixed seed, so that a session typed again plays the same way.
        UnityEngine.Random.InitState(1);
        Scenes.LoadPlugin();

        Console.WriteLine("== Shop ==");
        HostDriver.LoadScene("Shop");
        Scenes.BuildShop();
        // Two seconds of frames let ItemAttributes.Start run, which fills in each shelf item's
        // name and rolled price for the listing below.
        HostDriver.Run(2f, Frame);
        foreach (ItemAttributes ia in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
        {
            Console.WriteLine($"shop: {ia.itemName} ${ia.value} at {ia.transform.position}");
        }

        Console.WriteLine("== Level ==");
        HostDriver.LoadScene("Level");
        _level = Scenes.BuildLevel();
        // While t is before _shoutUntil the microphone gives a sine of amplitude 0.3 at 1400 rad/s
        // (about 223 Hz); otherwise it gives silence.
        HostDriver.PlugMicrophone("Microphone", t => t < _shoutUntil ? 0.3f * Mathf.Sin(t * 1400f) : 0f);
        Console.WriteLine(Help);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // The line splits into at most two parts, so say keeps the rest of the line as one
            // phrase; a blank line becomes one empty word and reaches case "".
            string[] words = line.Trim().Split(' ', 2);
            switch (words[0].ToLowerInvariant())
            {
                case "e": HostDriver.PressKey(KeyCode.E); Step(Frame); break;
                case "x": HostDriver.PressKey(KeyCode.X); Step(Frame); break;
                case "n": HostDriver.PressKey(KeyCode.N); Step(Frame); break;
                case "say": HostDriver.Say(words.Length > 1 ? words[1] : string.Empty); Step(Frame); break;
                // The tone lasts 0.3 s, and 0.5 s of frames run so that all of it is processed.
                case "shout": _shoutUntil = Time.unscaledTime + 0.3f; Step(0.5f); break;
                case "look": Look(words.Length > 1 ? words[1] : string.Empty); break;
                // Invariant culture, so 0.5 parses the same under any locale; a missing or
                // unparsable number waits one second.
                case "wait": Step(words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 1f); break;
                case "": break;
                default: Console.WriteLine(Help); break;
            }
        }
    }

    private static void Step(float seconds)
    {
        // The 0.0001 margin absorbs float drift in t, so 1 s runs 60 frames rather than 61, and
        // 1/60 s runs exactly one.
        for (float t = 0f; t < seconds - 0.0001f; t += Frame)
        {
            HostDriver.RunFrame(Frame);
            if (Time.time >= _nextReport)
            {
                // Reports stay on whole seconds: a report at Time.time 1.02 sets the next one for
                // 2.0.
                _nextReport = Mathf.FloorToInt(Time.time) + 1f;
                Report();
            }
        }
    }

    private static void Report()
    {
        Console.WriteLine($"-- t={Time.time:F0}s");
        foreach (CatPoseController cat in CatPoseController.ActiveCats)
        {
            string owner = cat.IsOwnedByLocalPlayer() ? "you" : cat.HasAssignedOwner ? "other" : "none";
            string action = cat.IsSitting ? "sitting" : cat.IsSpinAttacking ? "fighting" : "standing";
            Console.WriteLine($"   {cat.Breed,-6} cat at {cat.transform.position} HP {cat.currentHp:F0}/{cat.MaxHp:F0} {action}, owner {owner}");
        }
        string enemy = _level.Enemy != null ? $"HP {_level.Enemy.health} at {_level.Enemy.transform.position}" : "gone";
        // Distance from the point where BuildLevel placed the drawer, which is how far it has been
        // pulled.
        string drawer = _level.Drawer != null ? $"{Vector3.Distance(_level.Drawer.position, new Vector3(3f, 0.5f, 3f)):F2} m out" : "gone";
        Console.WriteLine($"   enemy {enemy}; valuable ${_level.Valuable.dollarValueCurrent:F0}; drawer {drawer}; player HP {_level.Health.health}");
    }

    // The player walks up to the named cat and looks at it.
    private static void Look(string breed)
    {
        CatPoseController cat = CatPoseController.ActiveCats.FirstOrDefault(c => c.Breed.ToString().Equals(breed, StringComparison.OrdinalIgnoreCase));
        if (cat == null)
        {
            Console.WriteLine("no such cat: " + breed);
            return;
        }
        Vector3 target = cat.transform.position;
        // The player stands 1.2 m from the cat, on the side they already stand on. Going from
        // (0,0,0) toward a cat at (1.5,0.05,1.5), they land near (0.65,0,0.65). If they are closer
        // than 0.1 m to the cat, they step off along -z instead.
        Vector3 away = _level.Player.transform.position - target;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = Vector3.back;
        _level.Player.transform.position = new Vector3(target.x, 0f, target.z) + away.normalized * 1.2f;
        _level.Player.transform.rotation = Quaternion.LookRotation(new Vector3(-away.x, 0f, -away.z), Vector3.up);
        Camera cam = Camera.main;
        cam.transform.rotation = Quaternion.LookRotation(target + Vector3.up * 0.25f - cam.transform.position, Vector3.up);
        Step(Frame);
    }
}
