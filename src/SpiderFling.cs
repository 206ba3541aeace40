/*
 * Flings the local player's ragdoll after a spider scare. Begin checks the settings and player
 * state, then creates an object that survives scene loads, and its Start coroutine runs the whole
 * sequence before destroying it. Start begins a tumble long enough to cover every bounce, kicks
 * the player away from the spider, then kicks again toward nearby walls.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SpiderJumpscare
{
    // Knocks the local player into a tumble, flings them away from the spider,
    // then keeps bouncing them toward nearby walls for a little while.
    // Wall hits only hurt when WallHitDamage is set above zero.
    internal class SpiderFling : MonoBehaviour
    {
        /// <summary>
        /// Set by Begin right after AddComponent, before Start runs; null makes the first kick
        /// point opposite the camera's view.
        /// </summary>
        private Vector3? _from;

        internal static void Begin(Vector3? spiderPosition)
        {
            if (SpiderPlugin.ThrowStrength.Value <= 0f || PlayerAvatar.instance == null || PlayerAvatar.instance.tumble == null)
                return;
            GameObject go = new GameObject("SpiderFling");
            DontDestroyOnLoad(go);
            go.AddComponent<SpiderFling>()._from = spiderPosition;
        }

        private IEnumerator Start()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            PlayerTumble tumble = me != null ? me.tumble : null;
            if (tumble == null)
            {
                Destroy(gameObject);
                yield break;
            }

            int bounces = Mathf.Max(0, SpiderPlugin.WallBounces.Value);
            float strength = SpiderPlugin.ThrowStrength.Value;
            // With 3 bounces this is 1.2 + 3 × 0.55 = 2.85 seconds; the tumble override adds 1
            // second to it and wall damage adds 0.5.
            float total = 1.2f + bounces * 0.55f;

            // start the tumble and wait briefly until it has taken hold,
            // then throw the ragdoll so it bounces around a little
            tumble.TumbleRequest(true, false);
            tumble.TumbleOverrideTime(total + 1f);
            if (SpiderPlugin.WallHitDamage.Value > 0)
                tumble.ImpactHurtSet(total + 0.5f, SpiderPlugin.WallHitDamage.Value);
            // Waits at most about half a second of frames for the tumble to start, then one
            // physics step before the first force is applied.
            for (float wait = 0f; wait < 0.5f && !tumble.isTumbling; wait += Time.deltaTime)
                yield return null;
            yield return new WaitForFixedUpdate();

            Vector3 pos = Body(tumble, me);
            Camera cam = SemiFunc.MainCamera();
            Vector3 away = _from.HasValue ? pos - _from.Value
                : cam != null ? -cam.transform.forward : Vector3.back;
            away.y = 0f;
            // A spider almost straight above or below leaves no horizontal part, so a random
            // direction is used; y is cleared again because the random vector can point up or
            // down.
            if (away.sqrMagnitude < 0.01f) away = Random.insideUnitSphere;
            away.y = 0f;

            Kick(tumble, away.normalized + Vector3.up * 0.45f, strength);
            Vector3 last = away.normalized;

            for (int i = 0; i < bounces; i++)
            {
                yield return new WaitForSeconds(Random.Range(0.45f, 0.65f));
                // Stops bouncing once the avatar is gone or disabled, but the object is still
                // destroyed after the final wait.
                if (me == null || me.isDisabled) break;
                Vector3 dir = TowardsNearestWall(Body(tumble, me), last);
                last = dir;
                Kick(tumble, dir + Vector3.up * 0.25f, strength * Random.Range(0.7f, 0.95f));
            }

            yield return new WaitForSeconds(1.5f);
            Destroy(gameObject);
        }

        private static Vector3 Body(PlayerTumble tumble, PlayerAvatar me)
        {
            // Without a ragdoll body, uses a point one unit above the avatar.
            return tumble.rb != null ? tumble.rb.position : me.transform.position + Vector3.up;
        }

        private static void Kick(PlayerTumble tumble, Vector3 direction, float strength)
        {
            tumble.TumbleForce(direction.normalized * strength);
            tumble.TumbleTorque(Random.onUnitSphere * strength * 0.6f);
            // Any error from the shake is swallowed so it cannot stop the coroutine.
            try { SemiFunc.CameraShake(3f, 0.3f); } catch { }
        }

        private static Vector3 TowardsNearestWall(Vector3 from, Vector3 last)
        {
            Vector3 fallback = Random.insideUnitSphere;
            fallback.y = 0f;
            float best = float.MaxValue;
            float startAngle = Random.Range(0f, 360f);
            for (int i = 0; i < 16; i++)
            {
                // Sixteen 8-unit rays 22.5 degrees apart, starting from a random angle.
                Vector3 dir = Quaternion.Euler(0f, startAngle + i * (360f / 16f), 0f) * Vector3.forward;
                if (!Physics.Raycast(from, dir, out RaycastHit hit, 8f, ~0, QueryTriggerInteraction.Ignore))
                    continue;
                // Players and objects with a rigidbody are not counted as walls.
                if (hit.collider.GetComponentInParent<PlayerAvatar>() != null || hit.rigidbody != null)
                    continue;
                // Directions within about 45 degrees of reversing the last kick get a penalty of
                // 3, so a wall 2 units behind (cost 5) loses to one 4 units to the side.
                float cost = hit.distance + (Vector3.Dot(dir, -last) > 0.7f ? 3f : 0f);
                if (cost < best)
                {
                    best = cost;
                    fallback = dir;
                }
            }
            // With no usable hit, the random horizontal direction is kept, or forward if it is
            // nearly zero.
            return fallback.sqrMagnitude > 0.01f ? fallback.normalized : Vector3.forward;
        }
    }
}
