/*
 * Integration tests run the spider plug-in inside a simulated level. The constructor deletes the
 * saved config, turns the chaos mod off, fixes the screen at 1920x1080, sends console output into
 * a StringWriter and starts the level, so every test begins from default settings. Tests then
 * advance simulated time in fixed steps with Level.Run, press the debug key, move level points or
 * the player, and assert on counts of log lines and on objects found in the scene. Plug-in
 * settings and the console are global, so tests must run one at a time, which the assembly
 * attribute enforces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpiderJumpscare;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plug-in into example/'s level, as the host does, and reads back the log and the world.
public class JobTests
{
    /// <summary>
    /// The path is relative to the working directory and named after the plug-in Guid, the same
    /// file the plug-in writes on load.
    /// </summary>
    static readonly string ConfigPath = Path.Combine("BepInEx", "config", SpiderPlugin.Guid + ".cfg");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test reads only the log written since its
    /// own constructor ran.
    /// </summary>
    readonly StringWriter log = new();
    /// <summary>
    /// Simulated time at level entry, the baseline for when the first timed spider should appear.
    /// </summary>
    readonly float entered;

    public JobTests()
    {
        // Deleting before Level.Start makes the plug-in write fresh defaults, so a file rewritten
        // by an earlier test (the Speed = 3 edit) does not carry over.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        // Chaos stays off so that waits are not divided; only the Chaos test switches it on.
        ChaosMod.ChaosPlugin.Active = false;
        (Screen.width, Screen.height) = (1920, 1080);
        // Output is redirected before Level.Start so that the load messages are captured too.
        Console.SetOut(log);
        Level.Start();
        entered = Time.time;
    }

    /// <summary>
    /// FirstOrDefault yields null when there is no spider, and tests use Unity's object-to-bool
    /// conversion, so a destroyed spider also counts as absent.
    /// </summary>
    static SpiderEnemy Spider => Object.FindObjectsOfType<SpiderEnemy>().FirstOrDefault();
    static bool Overlay => Object.FindObjectsOfType<JumpscareOverlay>().Any();
    /// <summary>
    /// Single throws unless exactly one renderer is named Quad, so every test that uses this also
    /// checks that only one spider picture exists.
    /// </summary>
    static Transform Quad => Object.FindObjectsOfType<Renderer>().Single(r => r.name == "Quad").transform;
    static Vector3 Player => PlayerAvatar.instance.playerTransform.position;
    static List<LevelPoint> Points => LevelGenerator.Instance.LevelPathPoints;
    /// <summary>
    /// Splitting on the text gives one more piece than it has occurrences: "a X b X" splits into
    /// three pieces, giving 2.
    /// </summary>
    int Logged(string text) => log.ToString().Split(text).Length - 1;
    int Spawns => Logged("Spider spawned");

    static float RunUntil(Func<bool> done, float seconds)
    {
        // done is checked before each 0.02 s step, so a condition that is already true returns at
        // once, and the returned time is accurate to one step. Passing the deadline fails the
        // test.
        for (float end = Time.time + seconds; !done(); Level.Run(0.02f)) Assert.True(Time.time < end, "timed out");
        return Time.time;
    }

    static void Press()
    {
        Input.Press(KeyCode.F10);
        // A short run lets the plug-in see the key in an update and act on it.
        Level.Run(0.04f);
    }

    static void KeepOnlyPoint(float x, float y, float z, bool truck = false)
    {
        // Keeps only the first level point, so placement can pick no other. The list must hold at
        // least one point.
        Points.RemoveRange(1, Points.Count - 1);
        Points[0].transform.position = new Vector3(x, y, z);
        Points[0].Truck = truck;
    }

    // The wait from a debug spawn to the next timed spider, which doesn't move and leaves after 0.5 s.
    static float NextWait()
    {
        (SpiderPlugin.Speed.Value, SpiderPlugin.LifeSeconds.Value) = (0f, 0.5f);
        // The debug spawn sets the moment from which the next timed spawn is counted.
        Press();
        float first = Time.time;
        // 0.6 s outlasts the spider's 0.5 s life, so RunUntil below waits for a new, timed spider
        // and not the debug one.
        Level.Run(0.6f);
        return RunUntil(() => Spider, 800f) - first;
    }

    [Fact]
    public void Load_WritesSettingsLoadsPicturesAndSound()
    {
        string config = File.ReadAllText(ConfigPath);
        Assert.All(new[] { "[Spawning]", "[Spider]", "[Jumpscare]", "[Sound]", "[Debug]", "SpawnKey = F10" }, s => Assert.Contains(s, config));
        // Counts setting lines with a value and skips lines starting with "#", which are comments.
        Assert.Equal(14, config.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
        Assert.Equal((64, 32), (SpiderPlugin.WorldTexture.width, SpiderPlugin.WorldTexture.height));
        Assert.Contains("Loaded sound spider_scream.ogg (2.0s)", log.ToString());
        // Rewriting the file and restarting checks that a value already on disk is read back and
        // not replaced by its default.
        File.WriteAllText(ConfigPath, config.Replace("Speed = 7.5", "Speed = 3"));
        Level.Start();
        Assert.Equal(3f, SpiderPlugin.Speed.Value);
    }

    [Fact]
    public void Load_MissingPictureAndUndecodableSoundAreLoggedAndNoSpiderComesWithoutItsPicture()
    {
        string dir = Path.GetDirectoryName(typeof(SpiderPlugin).Assembly.Location);
        string picture = Path.Combine(dir, "spider_world.png"), sound = Path.Combine(dir, "spider_scream.ogg");
        byte[] ogg = File.ReadAllBytes(sound);
        File.Move(picture, picture + ".away");
        File.WriteAllText(sound, "not a sound");
        // The finally block restores both files even if loading throws, so later tests still find
        // a valid picture and sound.
        try { Level.Start(); }
        finally { File.Move(picture + ".away", picture); File.WriteAllBytes(sound, ogg); }
        Assert.Contains("Failed to load spider_world.png", log.ToString());
        Assert.Contains("Sound spider_scream.ogg could not be decoded", log.ToString());
        Assert.Contains("Spider Jumpscare loaded.", log.ToString());
        Press();
        // Even the debug key spawns nothing while the world picture is missing.
        Assert.Equal(0, Spawns);
    }

    [Fact]
    public void Timing_FirstSpiderAfterTheDelayLaterOnesCountFromTheJumpscare()
    {
        (SpiderPlugin.MinInterval.Value, SpiderPlugin.MaxInterval.Value) = (300f, 300f);
        // The first spider is timed from level entry. The 180–420 s window brackets the
        // first-spawn delay, which is unaffected by the 300 s interval set above.
        Assert.InRange(RunUntil(() => Spider, 500f) - entered, 180f, 420f);
        float caught = RunUntil(() => Overlay, 15f);
        // Later spiders are timed from the jumpscare: 300 s after it, to within 0.05 s.
        Assert.InRange(RunUntil(() => Spider, 800f) - caught, 299.95f, 300.05f);
    }

    [Theory]
    [InlineData(30f, 10f, 30f)]
    [InlineData(0f, 0f, 1f)]
    public void Timing_IntervalRangeIsMendedWhenReversedOrBelowOneSecond(float min, float max, float wait)
    {
        (SpiderPlugin.MinInterval.Value, SpiderPlugin.MaxInterval.Value) = (min, max);
        // Row one, with a reversed 30/10 range, expects a 30 s wait. Row two, with a 0/0 range,
        // expects a 1 s floor.
        Assert.InRange(NextWait(), wait - 0.05f, wait + 0.05f);
    }

    [Fact]
    public void Timing_FailedPlacementIsRetried1_5sLater()
    {
        // A negative first delay makes the first timed spawn due as soon as the level starts.
        SpiderPlugin.FirstSpawnDelay.Value = -240f;
        KeepOnlyPoint(0f, 0f, -15f, truck: true);
        // The only point lies in the truck and is refused each time. Attempts at 0, 1.5 and 3.0 s
        // fit in 3.1 s, giving three log lines.
        Level.Run(3.1f);
        Assert.Equal(3, Logged("No hidden, reachable spawn point"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void Timing_NoSpiderOutsideALevelAndLeavingRemovesIt(int way)
    {
        Press();
        Assert.True(Spider);
        // Each entry is one way of leaving a level, picked by way.
        Action leave = new Action[] {
            () => LevelGenerator.Instance.Generated = false,
            () => GameDirector.instance.currentState = GameDirector.gameState.Load,
            () => RunManager.instance.levelIsShop = true,
            () => PlayerAvatar.instance.isDisabled = true }[way];
        leave();
        Level.Run(0.1f);
        // Within 0.1 s of leaving, the spider is removed.
        Assert.False(Spider);
        Press();
        // Outside a level, even the debug key spawns nothing.
        Assert.False(Spider);
    }

    [Fact]
    public void DebugKey_SpawnsAtOnceEvenInView()
    {
        // The point at (-8, 0, 14) is in view, a point the timed placement refuses.
        KeepOnlyPoint(-8f, 0f, 14f);
        Press();
        Assert.Equal(1, Spawns);
        Assert.Equal(new Vector3(-8f, 0f, 14f), Spider.transform.position);
    }

    [Theory]
    [InlineData(0f, 0f, -15f, false, true)]    // behind the camera
    [InlineData(0f, 0f, 20f, false, true)]     // behind a wall
    [InlineData(-8f, 0f, 14f, false, false)]   // in view
    [InlineData(18f, 0f, 5f, true, false)]     // in the truck
    [InlineData(5f, 0f, 3f, false, false)]     // nearer than MinSpawnDistance
    [InlineData(0f, 0f, -29f, false, false)]   // farther than MaxSpawnDistance
    [InlineData(0f, 4f, -15f, false, false)]   // off the navmesh
    public void Placement_OnlyHiddenPointsWithinTheBandOnTheNavmesh(float x, float y, float z, bool truck, bool spawns)
    {
        SpiderPlugin.FirstSpawnDelay.Value = -240f;
        KeepOnlyPoint(x, y, z, truck);
        Level.Run(0.1f);
        // Each row expects exactly one spawn or none within 0.1 s.
        Assert.Equal(spawns, Spawns == 1);
    }

    [Fact]
    public void Placement_APlayerDoesNotHideItAndAnUnreachablePointIsRefused()
    {
        SpiderPlugin.FirstSpawnDelay.Value = -240f;
        KeepOnlyPoint(-8f, 0f, 14f);
        // A box carried by the player would block the view of the in-view point, yet the timed
        // spawn during the next 0.1 s still must not happen.
        Level.Box(new Vector3(-4f, 1.4f, 7f), new Vector3(1.5f, 1.5f, 1.5f)).transform.SetParent(PlayerAvatar.instance.transform, true);
        Level.Run(0.1f);
        // The point at (50, 0, 0) is expected to be unreachable, so the debug key refuses it as
        // well and logs the reason.
        KeepOnlyPoint(50f, 0f, 0f);
        Press();
        Assert.Equal(0, Spawns);
        Assert.Contains("No hidden, reachable spawn point", log.ToString());
    }

    [Fact]
    public void Chase_RunsAtThePlayerScreamingFacingTheCameraAndJumpsThem()
    {
        KeepOnlyPoint(18f, 0f, 5f);
        Press();
        Level.Run(0.5f);
        // The scale is compared through ToString, which rounds the components before comparing.
        Assert.Equal(new Vector3(4.32f, 2.4f, 1f).ToString(), Quad.localScale.ToString());
        // A dot product near 1 means the quad faces along the line from the camera to the spider.
        Assert.InRange(Vector3.Dot(Quad.forward, (Spider.transform.position - Camera.main.transform.position).normalized), 0.99f, 1.01f);
        var scream = Object.FindObjectsOfType<AudioSource>().Single(a => a.clip == SpiderPlugin.Scream);
        Assert.True(scream.isPlaying);
        Assert.Equal((40f, 1f), (scream.maxDistance, scream.spatialBlend));
        float distance = Vector3.Distance(Spider.transform.position, Player);
        Level.Run(0.5f);
        // At the default Speed of 7.5, half a second closes 7.5 × 0.5 = 3.75 m.
        Assert.InRange(distance - Vector3.Distance(Spider.transform.position, Player), 3.7f, 3.8f);
        RunUntil(() => Overlay, 5f);
    }

    [Fact]
    public void Chase_ScreamFallsBackToAPlainSourceWithoutTheGamesAudio()
    {
        Object.Destroy(AudioManager.instance.gameObject);
        // One step lets the destroy take effect before the spider spawns.
        Level.Run(0.02f);
        Press();
        var scream = Object.FindObjectsOfType<AudioSource>().Single(a => a.clip == SpiderPlugin.Scream);
        // minDistance is rounded to two places before it is compared.
        Assert.Equal((40f, 3.2f, AudioRolloffMode.Logarithmic), (scream.maxDistance, (float)Math.Round(scream.minDistance, 2), scream.rolloffMode));
    }

    [Fact]
    public void Chase_GivesUpAfterLifeSecondsShrinkingAndItsScreamEnds()
    {
        (SpiderPlugin.Speed.Value, SpiderPlugin.LifeSeconds.Value) = (0f, 1f);
        Press();
        Level.Run(0.76f);
        // At 0.76 s of a 1 s life, the picture is already partly shrunk.
        Assert.InRange(Quad.localScale.y, 0.5f, 0.7f);
        Level.Run(0.3f);
        Assert.False(Spider);
        Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), a => a.clip == SpiderPlugin.Scream && a.isPlaying);
    }

    [Fact]
    public void Chase_VanishesAfter2sOffTheNavmesh()
    {
        SpiderPlugin.Speed.Value = 0f;
        Press();
        // Five metres up puts the spider off the navmesh. It survives 1.9 s and is gone by 2.1 s.
        Spider.transform.position = new Vector3(0f, 5f, -15f);
        Level.Run(1.9f);
        Assert.True(Spider);
        Level.Run(0.2f);
        Assert.False(Spider);
    }

    [Fact]
    public void Chase_CatchesOnlyWithin2_5mUpOrDown()
    {
        // At 2.6 m up the player is beyond the 2.5 m catch height, so the spider never catches
        // them. At 2.4 m, one step is enough.
        PlayerAvatar.instance.transform.position = new Vector3(0f, 2.6f, 0f);
        Press();
        Level.Run(4f);
        Assert.True(Spider);
        Assert.False(Overlay);
        PlayerAvatar.instance.transform.position = new Vector3(0f, 2.4f, 0f);
        Level.Run(0.02f);
        Assert.True(Overlay);
    }

    [Fact]
    public void Jumpscare_FullPictureCoversTheScreenForTheSoundsLengthAndBlocksSpiders()
    {
        Press();
        float caught = RunUntil(() => Overlay, 15f);
        Level.Run(0.02f);
        var image = Object.FindObjectsOfType<RawImage>().Single();
        Assert.Same(SpiderPlugin.FullTexture, image.texture);
        Assert.Equal(short.MaxValue, Object.FindObjectsOfType<Canvas>().Single().sortingOrder);
        // For 1920x1080, the crop height is 1080/1920 = 0.5625, centred by y = (1 − 0.5625)/2 =
        // 0.21875.
        Assert.Equal(new Rect(0f, 0.21875f, 1f, 0.5625f).ToString(), image.uvRect.ToString());
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.clip == SpiderPlugin.Scream && a.spatialBlend == 0f && a.isPlaying);
        Assert.Contains("[Camera] shakes 6.0", log.ToString());
        Press();
        // Pressing the key during the jumpscare adds no spider, so the count stays at one.
        Assert.Equal(1, Spawns);
        Assert.InRange(RunUntil(() => !Overlay, 5f) - caught, 1.95f, 2.1f);
    }

    [Theory]
    [InlineData(800, 1000, 3f, true, 3f, "(x:0.10, y:0.00, width:0.80, height:1.00)")]
    [InlineData(1920, 1080, 0f, false, 2.5f, "(x:0.00, y:0.22, width:1.00, height:0.56)")]
    public void Jumpscare_CropForTheScreenAndHowLongItStays(int width, int height, float seconds, bool sound, float stays, string uvRect)
    {
        (Screen.width, Screen.height) = (width, height);
        // Row one expects a 3 s overlay when 3 s is set. Row two expects 2.5 s with 0 s set and no
        // sound.
        SpiderPlugin.JumpscareSeconds.Value = seconds;
        if (!sound) SpiderPlugin.Scream = null;
        Press();
        float caught = RunUntil(() => Overlay, 15f);
        Level.Run(0.02f);
        Assert.Equal(uvRect, Object.FindObjectsOfType<RawImage>().Single().uvRect.ToString());
        Assert.InRange(RunUntil(() => !Overlay, 5f) - caught, stays - 0.05f, stays + 0.1f);
    }

    // The velocity after each kick, while the player is thrown.
    static List<Vector3> Kicks(out Vector3 spider)
    {
        // Velocity is recorded only on steps where it changed. 400 steps cover 8 s.
        var kicks = new List<Vector3>();
        spider = Vector3.zero;
        for (int i = 0; i < 400; i++)
        {
            // The spider's last position is kept, because the spider is gone once it catches the
            // player.
            if (Spider) spider = Spider.transform.position;
            Vector3 before = PlayerAvatar.instance.tumble.rb.velocity;
            Level.Run(0.02f);
            if ((PlayerAvatar.instance.tumble.rb.velocity - before).sqrMagnitude > 0f) kicks.Add(PlayerAvatar.instance.tumble.rb.velocity);
        }
        return kicks;
    }

    /// <summary>
    /// This is the horizontal direction only, so vertical motion does not affect the dot products.
    /// </summary>
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;

    [Fact]
    public void Throw_AwayFromTheSpiderThenKickedTowardTheNearestWall()
    {
        KeepOnlyPoint(0f, 0f, -15f);
        Press();
        var kicks = Kicks(out var spider);
        Assert.Equal(4, kicks.Count);
        // The first kick points away from the spider at full strength, with a magnitude of about
        // 40.
        Assert.InRange(Vector3.Dot(Flat(kicks[0]), Flat(Player - spider)), 0.99f, 1.01f);
        Assert.InRange(kicks[0].magnitude, 39.9f, 40.1f);
        // Every later kick heads toward +x, the side where the expected nearest wall lies.
        Assert.All(kicks.Skip(1), k => Assert.True(Flat(k).x > 0.95f));
        Assert.Contains("[Player] falls into a tumble", log.ToString());
        Assert.DoesNotContain("damage", log.ToString());
    }

    [Fact]
    public void Throw_WallKicksSkipOtherPlayersAndLooseBodiesAndAvoidGoingBack()
    {
        KeepOnlyPoint(18f, 0f, 0f);
        Level.Box(new Vector3(0f, 1f, 2f), new Vector3(1f, 1f, 1f)).AddComponent<Rigidbody>();
        var me = PlayerAvatar.instance;
        Level.Box(new Vector3(0f, 1f, -2f), new Vector3(1f, 1f, 1f)).AddComponent<PlayerAvatar>();
        // The local player is restored so that the box avatar stays a different player.
        PlayerAvatar.instance = me;
        Press();
        var kicks = Kicks(out _);
        Assert.Equal(4, kicks.Count);
        // The later kicks all head toward −x, skipping the loose body and the other player placed
        // on ±z.
        Assert.All(kicks.Skip(1), k => Assert.True(Flat(k).x < -0.95f));
    }

    [Theory]
    [InlineData(0f, false)]
    [InlineData(40f, true)]
    public void Throw_OffAtStrength0HurtsOnlyWithWallHitDamage(float strength, bool thrown)
    {
        (SpiderPlugin.ThrowStrength.Value, SpiderPlugin.WallHitDamage.Value) = (strength, 5);
        Press();
        RunUntil(() => Overlay, 15f);
        Level.Run(4f);
        Assert.Equal(thrown, log.ToString().Contains("[Player] falls into a tumble"));
        Assert.Equal(thrown, log.ToString().Contains("[Player] takes 5 damage per hard impact"));
    }

    [Theory]
    [InlineData(4f, 25f)]
    [InlineData(0.5f, 100f)]
    public void Chaos_ActiveDividesWaitsButNeverLengthensThem(float multiplier, float wait)
    {
        (ChaosMod.ChaosPlugin.Active, ChaosMod.ChaosPlugin.Multiplier) = (true, multiplier);
        (SpiderPlugin.MinInterval.Value, SpiderPlugin.MaxInterval.Value) = (100f, 100f);
        // A multiplier of 4 turns 100 s into 25 s. A multiplier of 0.5 would give 200 s, but the
        // wait stays at 100 s.
        Assert.InRange(NextWait(), wait - 0.05f, wait + 0.05f);
    }
}
