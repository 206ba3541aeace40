/*
 * Runs a timed chase event inside a level. The plugin loads two textures and a scream clip from
 * its own folder, then waits a random interval while the player is in a real level. After that it
 * picks a hidden, NavMesh-reachable level point and spawns a SpiderEnemy there, which steers
 * toward the player with a NavMeshAgent. Once the spider is within reach it calls
 * `TriggerJumpscare`, which starts `SpiderFling`, removes the spider and creates a
 * `JumpscareOverlay` that covers the screen and plays the scream. The static `_spider` and
 * `_overlay` keep at most one of each alive, and `SpiderEnemy.OnDestroy` clears `_spider` through
 * `SpiderGone`.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace SpiderJumpscare;

// REPO spider jumpscare.
//
// Periodically a giant spider appears somewhere around the player (never in
// view, and always reachable around walls via NavMesh). It runs at the player
// screaming. When it gets close it jumps the player: a full-screen photo fills
// the view with the scream and the player is thrown. The spider then vanishes.
//
// Install: BepInEx 5.x for R.E.P.O., drop SpiderJumpscare.dll in BepInEx/plugins.
[BepInPlugin(Guid, "Spider Jumpscare", "1.0.0")]
public class SpiderPlugin : BaseUnityPlugin
{
    public const string Guid = "com.owner.spiderjumpscare";

    internal static ManualLogSource Log;
    internal static ConfigEntry<float> MinInterval, MaxInterval, FirstSpawnDelay, Speed, LifeSeconds;
    internal static ConfigEntry<float> SpiderHeight, MinSpawnDistance, MaxSpawnDistance;
    internal static ConfigEntry<float> JumpscareSeconds, Volume;
    internal static ConfigEntry<KeyCode> DebugSpawnKey;
    internal static ConfigEntry<float> ThrowStrength;
    internal static ConfigEntry<int> WallBounces, WallHitDamage;

    /// <summary>
    /// Null when loading failed. Update will not spawn without WorldTexture, while the overlay
    /// copes with a null FullTexture.
    /// </summary>
    internal static Texture2D WorldTexture, FullTexture;
    /// <summary>
    /// Set asynchronously by LoadClip, so it is null for a while after Awake, or for good if
    /// loading fails. The overlay checks for null, and `ModAudio.Play` returns null for a null
    /// clip.
    /// </summary>
    internal static AudioClip Scream;
    private static string _dir;

    private static float _nextSpawn = 0f;
    /// <summary>
    /// `_waitStart + _wait` is when the next spawn is due. `_retryAt` holds back another attempt
    /// for 1.5 s after a failed search.
    /// </summary>
    private static float _waitStart, _wait, _retryAt;
    /// <summary>
    /// Detects the frame the player enters a level, so the first-spawn delay is scheduled once per
    /// entry.
    /// </summary>
    private static bool _wasInLevel;
    private static SpiderEnemy _spider;
    /// <summary>
    /// Never set back to null. Unity's overloaded null check makes it compare equal to null once
    /// the overlay has destroyed itself, which reopens spawning and jumpscares.
    /// </summary>
    private static JumpscareOverlay _overlay;

    private void Awake()
    {
        Log = Logger;
        // Asset files are looked up next to the plugin DLL.
        _dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        MinInterval = Config.Bind("Spawning", "MinInterval", 300f, "Minimum seconds between spider appearances.");
        MaxInterval = Config.Bind("Spawning", "MaxInterval", 720f, "Maximum seconds between spider appearances.");
        FirstSpawnDelay = Config.Bind("Spawning", "FirstSpawnDelay", 180f, "Seconds after a level starts before the first spider can appear (plus up to 4 min random).");
        MinSpawnDistance = Config.Bind("Spawning", "MinSpawnDistance", 10f, "Spider spawns at least this far (metres) from you.");
        MaxSpawnDistance = Config.Bind("Spawning", "MaxSpawnDistance", 28f, "Spider spawns at most this far (metres) from you.");
        Speed = Config.Bind("Spider", "Speed", 7.5f, "Spider run speed (m/s). Walking is about 3-4, sprinting about 7.");
        LifeSeconds = Config.Bind("Spider", "LifeSeconds", 45f, "The spider gives up and vanishes after this long.");
        SpiderHeight = Config.Bind("Spider", "Height", 2.4f, "Height of the spider picture in metres.");
        JumpscareSeconds = Config.Bind("Jumpscare", "Seconds", 0f, "How long the fullscreen image stays. 0 = length of the sound.");
        Volume = Config.Bind("Sound", "Volume", 1f, "Spider scream volume.");
        DebugSpawnKey = Config.Bind("Debug", "SpawnKey", KeyCode.F10, "Press in a level to spawn a spider immediately.");
        ThrowStrength = Config.Bind("Jumpscare", "ThrowStrength", 40f, "How hard the spider throws you when it gets you. You tumble and fly away from it.");
        WallBounces = Config.Bind("Jumpscare", "WallBounces", 3, "After the first throw, how many more times you get slammed into the nearest wall.");
        WallHitDamage = Config.Bind("Jumpscare", "WallHitDamage", 0, "Damage per hard impact while being thrown around. 0 = scary but harmless.");

        WorldTexture = LoadTexture("spider_world.png");
        FullTexture = LoadTexture("spider_full.png");

        // Loads asynchronously through UnityWebRequest, so the plugin runs silently until the
        // coroutine finishes.
        StartCoroutine(LoadClip("spider_scream.ogg"));
        Log.LogInfo("Spider Jumpscare loaded.");
    }

    private static Texture2D LoadTexture(string file)
    {
        try
        {
            string p = Path.Combine(_dir, file);
            // LoadImage replaces the 2x2 size with the file's real size; the `true` argument
            // requests mipmaps.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(p));
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
        catch (Exception e)
        {
            Log.LogError("Failed to load " + file + ": " + e);
            return null;
        }
    }

    private IEnumerator LoadClip(string file)
    {
        string uri = new Uri(Path.Combine(_dir, file)).AbsoluteUri;
        using (var req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
        {
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Log.LogError("Failed to load " + file + ": " + req.error);
                yield break;
            }
            AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
            // A successful request can still yield an empty clip, so zero length is treated as a
            // decode failure.
            if (clip == null || clip.length <= 0f)
            {
                Log.LogError("Sound " + file + " could not be decoded; the spider will be silent.");
                yield break;
            }
            Scream = clip;
            Scream.name = "SpiderScream";
            Log.LogInfo("Loaded sound " + file + " (" + Scream.length.ToString("F1") + "s)");
        }
    }

    // Only in a real level, not in the shop / menu / lobby truck room.
    private static bool IsInLevel()
    {
        // Each check returns false on its own: level not generated, not in the main game state, a
        // shop level, or a missing or disabled player.
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return false;
        if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
        if (RunManager.instance != null && RunManager.instance.levelIsShop) return false;
        PlayerAvatar p = PlayerAvatar.instance;
        if (p == null || p.isDisabled) return false;
        return true;
    }

    private static void ScheduleNext(bool first)
    {
        // MinInterval is floored at 1 s and MaxInterval is raised to at least that minimum. A
        // reversed pair such as 600/300 therefore gives a fixed 600 s wait.
        float min = Mathf.Max(1f, MinInterval.Value), max = Mathf.Max(min, MaxInterval.Value);
        _waitStart = Time.time;
        // First wait is FirstSpawnDelay plus 0-240 s, e.g. 180 + 60 = 240 s with the defaults;
        // later waits fall between min and max.
        _wait = first ? FirstSpawnDelay.Value + UnityEngine.Random.Range(0f, 240f) : UnityEngine.Random.Range(min, max);
    }

    private void Update()
    {
        try
        {
            bool inLevel = IsInLevel();
            // Fires on the frame the player enters a level, including re-entry after leaving one.
            if (inLevel && !_wasInLevel) ScheduleNext(first: true);
            if (!inLevel)
            {
                // Leaving the level removes any live spider and resets the edge flag, so the next
                // entry starts a fresh first delay.
                if (_spider != null) Destroy(_spider.gameObject);
                _spider = null;
                _wasInLevel = false;
                return;
            }
            _wasInLevel = true;
            // No spawn checks run while the jumpscare overlay is showing.
            if (_overlay != null) return;

            if (_spider != null) return;   // one at a time
            bool force = Input.GetKeyDown(DebugSpawnKey.Value);
            // The wait is divided by `ChaosLink.Multiplier`, which is 1 unless the optional plugin
            // is active, and otherwise at least 1. A 600 s wait under multiplier 3 elapses after
            // 200 s. The debug key skips both the wait and the retry delay, since `&&` binds
            // tighter than `||`.
            if (!(force || Time.time >= _waitStart + _wait / ChaosLink.Multiplier && Time.time >= _retryAt)) return;
            // SpiderEnemy reads WorldTexture for its sizing and material.
            if (WorldTexture == null) return;
            // Only a successful spawn schedules the next interval; a failed search tries again
            // after 1.5 s.
            if (TrySpawn(force)) ScheduleNext(false);
            else _retryAt = Time.time + 1.5f;
        }
        catch (Exception e) { Log.LogError(e); }
    }

    // Picks a navmesh spot that is out of view and routable around walls.
    private bool TrySpawn(bool force)
    {
        PlayerAvatar player = PlayerAvatar.instance;
        Vector3 pp = player.playerTransform.position;
        Camera cam = Camera.main != null ? Camera.main : SemiFunc.MainCamera();
        var path = LevelGenerator.Instance.LevelPathPoints;
        if (path == null || path.Count == 0) return false;

        // The debug spawn widens the distance band to 4-80 m and also skips the visibility test.
        float minD = force ? 4f : MinSpawnDistance.Value;
        float maxD = force ? 80f : MaxSpawnDistance.Value;
        Vector3 target = pp;
        // When possible, the player's position is snapped to the NavMesh within 3 m and used as
        // the route target.
        if (UnityEngine.AI.NavMesh.SamplePosition(pp, out var th, 3f, -1)) target = th.position;

        var order = new System.Collections.Generic.List<int>(path.Count);
        for (int i = 0; i < path.Count; i++) order.Add(i);
        // A Fisher-Yates shuffle of the indices, so each attempt tries level points in a new
        // random order and takes the first one that passes.
        for (int i = order.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (order[i], order[j]) = (order[j], order[i]); }
        foreach (int i in order)
        {
            LevelPoint lp = path[i];
            if (lp == null || lp.Truck) continue;
            Vector3 p = lp.transform.position;
            float d = Vector3.Distance(p, pp);
            if (d < minD || d > maxD) continue;
            // A candidate must lie within 2 m of the NavMesh; the snapped point is used for the
            // visibility, route and spawn position.
            if (!UnityEngine.AI.NavMesh.SamplePosition(p, out var nh, 2f, -1)) continue;
            // Visibility is tested 1.2 m above the snapped point.
            if (!force && cam != null && CanSee(cam, nh.position + Vector3.up * 1.2f)) continue;
            var route = new UnityEngine.AI.NavMeshPath();
            // Only complete paths count, so points whose route ends short of the player are
            // rejected.
            if (!UnityEngine.AI.NavMesh.CalculatePath(nh.position, target, -1, route) ||
                route.status != UnityEngine.AI.NavMeshPathStatus.PathComplete) continue;

            var go = new GameObject("SpiderEnemy");
            go.transform.position = nh.position;
            // Assigning `_spider` here blocks further spawns until it is cleared. The component
            // sets itself up in its own Start.
            _spider = go.AddComponent<SpiderEnemy>();
            Log.LogInfo("Spider spawned " + d.ToString("F1") + "m away.");
            return true;
        }
        Log.LogDebug("No hidden, reachable spawn point found this time; retrying.");
        return false;
    }

    // True if the point is on screen and nothing but the player blocks the view.
    private static bool CanSee(Camera cam, Vector3 point)
    {
        Vector3 v = cam.WorldToViewportPoint(point);
        // Points behind the camera (z <= 0) count as unseen. The 10% viewport margin also counts
        // points just past the screen edge as visible.
        if (v.z <= 0f || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f) return false;
        Vector3 eye = cam.transform.position, dir = point - eye;
        float dist = dir.magnitude;
        // The ray stops 0.3 m short so a collider at the point itself does not count. Any
        // non-player hit means the view is blocked, and triggers are ignored.
        RaycastHit[] hits = Physics.RaycastAll(eye, dir / dist, dist - 0.3f, ~0, QueryTriggerInteraction.Ignore);
        foreach (var h in hits)
            if (h.collider.GetComponentInParent<PlayerAvatar>() == null) return false;
        return true;
    }

    internal static void TriggerJumpscare()
    {
        // Uses the live spider's position when there is one, otherwise passes null.
        TriggerJumpscare(_spider != null ? _spider.transform.position : null);
    }

    internal static void TriggerJumpscare(Vector3? spiderPosition)
    {
        // Ignores repeat calls while an overlay is alive.
        if (_overlay != null) return;
        SpiderFling.Begin(spiderPosition);
        if (_spider != null) Destroy(_spider.gameObject);
        _spider = null;
        var go = new GameObject("SpiderJumpscareOverlay");
        // The overlay survives a scene change.
        UnityEngine.Object.DontDestroyOnLoad(go);
        _overlay = go.AddComponent<JumpscareOverlay>();
        // The next interval is counted from the moment of the scare.
        ScheduleNext(false);
    }

    /// <summary>
    /// Clears the reference only if it still points at this spider, so destroying an older spider
    /// cannot clear a newer one.
    /// </summary>
    internal static void SpiderGone(SpiderEnemy s) { if (_spider == s) _spider = null; }
}

// The chasing spider: a sprite that always faces the player. It runs at you
// right away (NavMesh-routed around walls), screaming as it comes.
internal class SpiderEnemy : MonoBehaviour
{
    private Transform _visual;
    private UnityEngine.AI.NavMeshAgent _agent;
    private AudioSource _audio;
    /// <summary>
    /// `_repath` is the next time the destination may be refreshed; `_scale` is the current 0-1
    /// pop-in and fade factor.
    /// </summary>
    private float _born, _repath, _scale;
    private float _baseWidth, _baseHeight;

    private void Start()
    {
        _born = Time.time;
        float height = SpiderPlugin.SpiderHeight.Value;
        float aspect = (float)SpiderPlugin.WorldTexture.width / SpiderPlugin.WorldTexture.height;
        _baseHeight = height;
        // Width follows the texture's aspect ratio, narrowed by 10%: a 2:1 image at 2.4 m height
        // is 2.4 × 2 × 0.9 = 4.32 m wide.
        _baseWidth = height * aspect * 0.9f;

        // A quad child that turns to face the player; double-sided so it reads
        // from behind too.
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The collider is removed so the quad cannot collide with anything.
        Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(transform, false);
        _visual = quad.transform;
        var r = quad.GetComponent<Renderer>();
        var mat = new Material(Shader.Find("Sprites/Default"));
        mat.mainTexture = SpiderPlugin.WorldTexture;
        r.material = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Starts invisible; Update grows it.
        _visual.localScale = Vector3.zero;

        _agent = gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        _agent.speed = SpiderPlugin.Speed.Value;
        _agent.acceleration = 40f;
        // Update's billboard handles the facing, so the agent neither turns nor writes the
        // rotation.
        _agent.angularSpeed = 0f;
        _agent.radius = 0.4f;
        _agent.height = 1f;
        _agent.updateRotation = false;
        // With autoBraking off, the agent does not slow down as it nears the destination.
        _agent.autoBraking = false;
        _agent.obstacleAvoidanceType = UnityEngine.AI.ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        // Scream over a 40 m range, played from the spider so it follows as it runs.
        _audio = ModAudio.Play(SpiderPlugin.Scream, transform, transform.position,
            SpiderPlugin.Volume.Value, 40f, 1f);
    }

    private void Update()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        // Also removed if the agent still is not on the NavMesh 2 s after spawning.
        if (player == null || player.isDisabled || (!_agent.isOnNavMesh && Time.time - _born > 2f))
        {
            Destroy(gameObject);
            return;
        }
        float age = Time.time - _born;
        float life = SpiderPlugin.LifeSeconds.Value;
        if (age > life) { Destroy(gameObject); return; }   // gives up quietly

        // Pop in, fade out at the end of its life.
        float appear = Mathf.Clamp01(age / 0.25f), fade = Mathf.Clamp01((life - age) / 1f);
        // Scale ramps from 0 to 1 over the first 0.25 s and back to 0 during the last second. With
        // LifeSeconds 45, at age 44.5 the fade is 0.5.
        _scale = Mathf.Min(appear, fade);

        Vector3 pp = player.playerTransform.position;

        // Sprint straight at the player; walk around corners via the route.
        if (_agent.isOnNavMesh && Time.time >= _repath)
        {
            // The destination is refreshed every 0.2 s rather than every frame.
            _repath = Time.time + 0.2f;
            Vector3 target = pp;
            if (UnityEngine.AI.NavMesh.SamplePosition(pp, out var nh, 3f, -1)) target = nh.position;
            _agent.SetDestination(target);
        }

        // Reached them: jumpscare.
        Vector3 off = transform.position - pp;
        float vertical = Mathf.Abs(off.y);
        off.y = 0f;
        float horizontal = off.magnitude;
        var cam = Camera.main != null ? Camera.main : SemiFunc.MainCamera();
        // Catch zone is within 1.4 m horizontally and 2.5 m vertically, so a player on another
        // floor directly above or below is not caught.
        if (horizontal < 1.4f && vertical < 2.5f)
        {
            // TriggerJumpscare destroys this object, so Update stops here.
            SpiderPlugin.TriggerJumpscare();
            return;
        }

        // Face the player (only around the vertical axis).
        if (cam != null)
        {
            Vector3 look = transform.position - cam.transform.position;
            look.y = 0f;
            // With forward pointing away from the camera, the quad's visible face turns toward the
            // viewer.
            if (look.sqrMagnitude > 0.001f) _visual.rotation = Quaternion.LookRotation(look);
        }

        // Scuttle bob while running.
        float bob = Mathf.Abs(Mathf.Sin(Time.time * 14f)) * 0.12f;
        // The quad is centred on its pivot, so raising it by half its scaled height keeps its
        // bottom at the agent's position. The bob adds up to 0.12 m.
        _visual.localPosition = new Vector3(0f, _baseHeight * 0.5f * _scale + bob, 0f);
        _visual.localScale = new Vector3(_baseWidth * _scale, _baseHeight * _scale, 1f);
    }

    private void OnDestroy()
    {
        // Runs on every removal path (timeout, leaving the level, off-NavMesh or the catch), so
        // the scream stops and the plugin's reference is released.
        ModAudio.Stop(_audio);
        SpiderPlugin.SpiderGone(this);
    }
}

// The jump: a full-screen photo and the scream. Appears automatically when the
// spider reaches the player.
internal class JumpscareOverlay : MonoBehaviour
{
    /// <summary>
    /// Compared against unscaled time, so the overlay expires regardless of the game's time scale.
    /// </summary>
    private float _end;

    private void Start()
    {
        var canvasGo = new GameObject("Canvas");
        canvasGo.transform.SetParent(transform, false);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 32767 is the highest sorting order a canvas takes, drawing it above other canvases.
        canvas.sortingOrder = short.MaxValue;

        var imgGo = new GameObject("Image");
        imgGo.transform.SetParent(canvasGo.transform, false);
        var img = imgGo.AddComponent<RawImage>();
        img.texture = SpiderPlugin.FullTexture;
        img.raycastTarget = false;
        var rt = img.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Anchored to all four corners with zero offsets, the image stretches over the whole
        // screen.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        if (SpiderPlugin.FullTexture != null)
        {
            // Cover the screen, centre-cropped.
            float screenAspect = (float)Screen.width / Screen.height;
            float texAspect = (float)SpiderPlugin.FullTexture.width / SpiderPlugin.FullTexture.height;
            // Crops the texture's UVs so it fills the screen without stretching. A 16:9 screen
            // (1.78) with a 4:3 texture (1.33) gives h = 0.75, showing the middle 75% of the
            // height from 0.125.
            if (screenAspect > texAspect)
            {
                float h = texAspect / screenAspect;
                img.uvRect = new Rect(0, (1 - h) / 2, 1, h);
            }
            else
            {
                float w = screenAspect / texAspect;
                img.uvRect = new Rect((1 - w) / 2, 0, w, 1);
            }
        }

        var src = gameObject.AddComponent<AudioSource>();
        src.spatialBlend = 0f;
        src.volume = SpiderPlugin.Volume.Value;
        // Keeps the scream audible even while the AudioListener is paused.
        src.ignoreListenerPause = true;
        // With no clip the image stays 2.5 s, and with a clip it lasts the clip's length. A
        // positive JumpscareSeconds overrides both.
        float life = 2.5f;
        if (SpiderPlugin.Scream != null)
        {
            src.clip = SpiderPlugin.Scream;
            src.Play();
            life = SpiderPlugin.Scream.length;
        }
        if (SpiderPlugin.JumpscareSeconds.Value > 0f) life = SpiderPlugin.JumpscareSeconds.Value;
        _end = Time.unscaledTime + life;
        // Any exception from the camera shake is swallowed, so the overlay still shows.
        try { SemiFunc.CameraShake(6f, 0.6f); } catch { }
    }

    private void Update()
    {
        if (Time.unscaledTime >= _end) Destroy(gameObject);
    }
}
