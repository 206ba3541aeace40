// Stand-in for the game's own classes that the plug-in uses: the player and its tumble, the level and
// its state, the game's audio and camera helpers. Each says in the console what the player would feel.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerTumble tumble;
    public Transform playerTransform;
    public bool isDisabled;
    void Awake() { instance = this; playerTransform = transform; }
}

public class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public bool isTumbling;
    static void Feel(string what) => Debug.Log("[Player] " + what);
    public void TumbleRequest(bool isTumbling, bool playerInput) { this.isTumbling = isTumbling; Feel(isTumbling ? "falls into a tumble" : "gets up"); }
    public void TumbleOverrideTime(float time) => Feel($"can't get up for {time:F2}s");
    public void ImpactHurtSet(float time, int damage) => Feel($"takes {damage} damage per hard impact for {time:F2}s");
    public void TumbleForce(Vector3 force) { rb.velocity = force; Feel($"is thrown {force}"); }
    public void TumbleTorque(Vector3 torque) { rb.angularVelocity = torque; Feel($"spins {torque}"); }
}

public static class SemiFunc
{
    public static Camera MainCamera() => Camera.main;
    public static void CameraShake(float strength, float time) => Debug.Log($"[Camera] shakes {strength:F1} for {time:F1}s");
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { World }
    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}

public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume, VolumeRandom, Pitch, PitchRandom, SpatialBlend, Doppler, ReverbMix, FalloffMultiplier, OffscreenVolume, OffscreenFalloff;
    public List<Collider> LowPassIgnoreColliders;

    public AudioSource Play(Transform follow) => Play(follow.position, follow);

    public AudioSource Play(Vector3 position, Transform follow = null)
    {
        var go = new GameObject("Sound");
        go.transform.position = position;
        if (follow) go.AddComponent<SoundFollow>().target = follow;
        var source = go.AddComponent<AudioSource>();
        source.clip = Sounds[0];
        source.volume = Volume;
        source.pitch = Pitch;
        source.spatialBlend = SpatialBlend;
        source.dopplerLevel = Doppler;
        source.reverbZoneMix = ReverbMix;
        source.maxDistance = AudioManager.instance.AudioDefault.GetComponent<AudioSource>().maxDistance * FalloffMultiplier;
        source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        source.Play();
        Object.Destroy(go, source.clip.length / source.pitch);
        return source;
    }
}

// Keeps a sound where the object it follows is, without becoming part of it.
public class SoundFollow : MonoBehaviour
{
    public Transform target;
    void Update() { if (target) transform.position = target.position; }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
    void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState;
    void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool levelIsShop;
    void Awake() => instance = this;
}
