/*
 * Builds a small test scene for the spider plug-in and runs it. Start clears the world, seeds the
 * random generator, adds the plug-in and runs two seconds of frames. Build then lays out two
 * walkable areas, the player with its tumble and rigidbody, a camera, the audio manager, three
 * walls and seven path points. It marks the level generated and the game state Main last. Run
 * turns seconds into a whole number of fixed 1/50 s frames, so every timing here is a multiple of
 * 0.02 s.
 */
using SpiderJumpscare;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

// One small level as the game hands it over, and the plug-in loaded as BepInEx does.
public static class Level
{
    public const int FramesPerSecond = 50;

    // BepInEx creates the plug-in when the game starts; the level is generated 2 s later.
    public static void Start()
    {
        Engine.Reset();
        // A fixed seed makes UnityEngine.Random give the same sequence on every run, so two runs
        // print the same output.
        Random.InitState(6);
        new GameObject("BepInEx_Manager").AddComponent<SpiderPlugin>();
        // The plug-in's Start runs on the first of these frames, while no player, level or
        // director exists yet.
        Run(2f);
        Build();
    }

    public static void Run(float seconds)
    {
        // Rounds to the nearest frame count and runs at least one. For 2 s, 2*50+0.5 = 100.5
        // truncates to 100 frames; for 0.001 s, 0.55 truncates to 0 and is raised to 1.
        for (int i = 0, frames = Mathf.Max(1, (int)(seconds * FramesPerSecond + 0.5f)); i < frames; i++) Engine.Frame(1f / FramesPerSecond);
    }

    public static GameObject Box(Vector3 centre, Vector3 size)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.transform.position = centre;
        box.transform.localScale = size;
        return box;
    }

    static void Build()
    {
        NavMesh.AddArea(Vector3.zero, 60f, 60f);
        NavMesh.AddArea(new Vector3(50f, 0f, 0f), 10f, 10f);   // walkable, but not from the player's floor

        // As a primitive, the player also gets a Renderer and a Collider, so raycasts can hit the
        // player's box.
        var player = Box(new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f));
        player.name = "Player";
        // AddComponent runs Awake at once, which sets PlayerAvatar.instance and playerTransform
        // before tumble is assigned.
        var avatar = player.AddComponent<PlayerAvatar>();
        avatar.tumble = player.AddComponent<PlayerTumble>();
        // The rigidbody sits on the player's own object, so a ray hitting the player's collider
        // reaches it through GetComponentInParent.
        avatar.tumble.rb = player.AddComponent<Rigidbody>();
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.6f, 0f);

        var audio = new GameObject("AudioManager").AddComponent<AudioManager>();
        audio.AudioDefault = new GameObject("AudioDefault");
        // Sound.Play multiplies this max distance by each sound's FalloffMultiplier.
        audio.AudioDefault.AddComponent<AudioSource>().maxDistance = 30f;
        audio.SoundMasterGroup = new AudioMixerGroup();

        Box(new Vector3(0f, 1.5f, 12f), new Vector3(6f, 3f, 0.5f));    // ahead, hides the point behind it
        Box(new Vector3(4f, 1.5f, 0f), new Vector3(0.5f, 3f, 6f));     // the nearest wall, to the right
        Box(new Vector3(-6f, 1.5f, 0f), new Vector3(0.5f, 3f, 8f));

        var level = new GameObject("Level").AddComponent<LevelGenerator>();
        // Each tuple is x, z and the Truck flag, and every point lies at height 0. (-12, -8) is
        // the only truck point.
        var points = new[] { (0f, 20f, false), (-8f, 14f, false), (0f, -15f, false), (18f, 5f, false), (5f, 3f, false), (-12f, -8f, true), (50f, 0f, false) };
        foreach (var (x, z, truck) in points)
        {
            var point = new GameObject("PathPoint").AddComponent<LevelPoint>();
            point.transform.position = new Vector3(x, 0f, z);
            point.Truck = truck;
            level.LevelPathPoints.Add(point);
        }
        level.Generated = true;
        new GameObject("GameDirector").AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        new GameObject("RunManager").AddComponent<RunManager>();
    }
}
