/*
 * Spawns a copy of a scene object named "V2" beside the player, marks it friendly by setting
 * members on its EnemyIdentifier through reflection, and steers its NavMeshAgent to follow the
 * player. Four static settings in V2Config control it; Update reads them on every check, so
 * changes take effect at once. Each scene load clears the cached ally, player and stats and starts
 * a 2-second delay. After that, Update runs a check every 0.25 s that either spawns the ally or
 * reapplies health and follows the player. LateUpdate runs every frame and drives the animator
 * from the agent's velocity, while helper methods read and write members by name and log failures
 * instead of throwing.
 */
using BepInEx;
using Configgy;
using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace V2Companion
{
    /// <summary>
    /// Plain static fields read directly by the plugin, so defaults apply whenever Configgy is
    /// absent or fails to register.
    /// </summary>
    public static class V2Config
    {
        /// <summary>
        /// When turned off, Update destroys any existing ally and does nothing else until the
        /// setting is turned back on.
        /// </summary>
        [Configgable("V2 Companion", null, 0, null)]
        public static bool FriendlyV2Enabled = true;

        /// <summary>
        /// Controls both the distance teleport and the stuck teleport in FollowPlayer; with it off,
        /// a stuck ally just keeps trying to path.
        /// </summary>
        [Configgable("V2 Companion", null, 0, null)]
        public static bool TeleportWhenFar = false;

        /// <summary>
        /// Clamped to at least 0.1 in FollowPlayer, so zero or negative values still leave the ally
        /// moving slowly.
        /// </summary>
        [Configgable("V2 Companion", null, 0, null)]
        public static float SpeedMultiplier = 1f;

        /// <summary>
        /// Clamped to at least 0.01 before it scales the health read at spawn.
        /// </summary>
        [Configgable("V2 Companion", null, 0, null)]
        public static float HealthMultiplier = 1f;
    }

    /// <summary>
    /// The soft dependency lets BepInEx load the plugin even when Configgy is not installed.
    /// </summary>
    [BepInPlugin("you.ultrakill.v2companion", "V2 Companion", "0.3.0")]
    [BepInDependency("Hydraxous.ULTRAKILL.Configgy", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set to null on every scene load, because the instance belonged to the scene that was
        /// unloaded.
        /// </summary>
        GameObject allyV2;
        /// <summary>
        /// Not cleared on scene load; if the cached object is destroyed, Unity's == null test
        /// becomes true and SpawnAlly searches again.
        /// </summary>
        GameObject v2Prefab;
        NewMovement cachedPlayer;
        NavMeshAgent allyAgent;
        Animator allyAnim;
        float checkTimer;
        float spawnCooldown;
        /// <summary>
        /// Distance in world units beyond which FollowPlayer teleports the ally, when teleporting
        /// is enabled.
        /// </summary>
        const float teleportDistance = 45f;
        /// <summary>
        /// Stuck time is counted in 0.25 s steps, one per check, so it takes 16 checks in a row
        /// without progress to reach 4.
        /// </summary>
        const float stuckSeconds = 4f;
        Vector3 lastCheckPos;
        float stuckTimer;
        float animDebugTimer;
        string runState;
        string idleState;

        /// <summary>
        /// Below this distance the agent is stopped; it is also passed to the agent as its stopping
        /// distance.
        /// </summary>
        const float stopDistance = 6f;
        /// <summary>
        /// Beyond 20 units the ally uses the run speed. For example, at 25 units with
        /// SpeedMultiplier 1.5 the speed is 28 × 1.5 = 42.
        /// </summary>
        const float runDistance = 20f;
        const float baseWalkSpeed = 14f;
        const float baseRunSpeed = 28f;

        /// <summary>
        /// Instance members only, public or not; static members are never found by the reflection
        /// helpers.
        /// </summary>
        const BindingFlags Flags =
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic;

        /// <summary>
        /// -1 means the health could not be read, and ApplyStatsIfChanged then skips scaling.
        /// </summary>
        float baseHealth = -1f;
        float lastDmg = -1f;
        float lastSpd = -1f;
        /// <summary>
        /// -1 never matches a clamped multiplier, so the first ApplyStatsIfChanged always applies
        /// health.
        /// </summary>
        float lastHp = -1f;

        void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Without Configgy.dll, the JIT of RegisterConfig throws here; the catch keeps the
            // plugin working with default settings.
            try { RegisterConfig(); }
            catch (Exception e) { Logger.LogWarning("Configgy not available, using default settings: " + e.Message); }
            Logger.LogInfo("V2 Companion loaded");
        }

        /// <summary>
        /// Kept out of line so the Configgy types are resolved when this method is compiled, on its
        /// first call, rather than with Awake. Without Configgy.dll that call throws, so Awake catches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RegisterConfig()
        {
            var builder = new ConfigBuilder("you.ultrakill.v2companion", "V2 Companion");
            builder.BuildAll();
            Logger.LogInfo("Configgy settings registered");
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            allyV2 = null;
            allyAgent = null;
            allyAnim = null;
            cachedPlayer = null;
            baseHealth = -1f;
            lastHp = lastSpd = lastDmg = -1f;
            // Gives the new scene 2 seconds to finish loading before the player is searched for or
            // the ally is spawned.
            spawnCooldown = 2f;
        }

        void Update()
        {
            if (!V2Config.FriendlyV2Enabled)
            {
                if (allyV2 != null)
                {
                    Destroy(allyV2);
                    allyV2 = null;
                }
                return;
            }

            // The cooldown counts down every frame and blocks all checks until it runs out;
            // SpawnAlly sets it to 5 when no prefab is found.
            if (spawnCooldown > 0f)
            {
                spawnCooldown -= Time.deltaTime;
                return;
            }

            checkTimer += Time.deltaTime;
            // Checks run only about four times per second; FollowPlayer's stuck counting relies on
            // this interval.
            if (checkTimer < 0.25f) return;
            checkTimer = 0f;

            if (cachedPlayer == null)
                cachedPlayer = FindObjectOfType<NewMovement>();

            var player = cachedPlayer;
            if (player == null || !player.gameObject.activeInHierarchy) return;

            if (allyV2 == null)
                SpawnAlly(player.transform);
            else
            {
                ApplyStatsIfChanged();
                FollowPlayer(player.transform);
            }
        }

        void SpawnAlly(Transform player)
        {
            if (v2Prefab == null)
                v2Prefab = FindV2Prefab();

            if (v2Prefab == null)
            {
                spawnCooldown = 5f;
                return;
            }

            // Aims 3 units to the player's right and half a unit up, then snaps to the nearest
            // NavMesh point within 5 units if one exists.
            Vector3 spawn = player.position + player.right * 3f + Vector3.up * 0.5f;

            NavMeshHit hit;
            if (NavMesh.SamplePosition(spawn, out hit, 5f, NavMesh.AllAreas))
                spawn = hit.position;

            allyV2 = Instantiate(v2Prefab, spawn, Quaternion.identity);
            allyV2.name = "V2_Ally";
            // FindObjectsOfTypeAll can return an inactive template, so the copy is activated
            // explicitly.
            allyV2.SetActive(true);

            MakeFriendly(allyV2);

            allyAgent = allyV2.GetComponent<NavMeshAgent>();
            allyAnim = allyV2.GetComponentInChildren<Animator>();
            // Must come after allyAnim is assigned, because FindStates reads the animator's
            // controller.
            FindStates();

            if (allyAgent != null)
            {
                allyAgent.areaMask = NavMesh.AllAreas;
                allyAgent.autoTraverseOffMeshLink = true;
                allyAgent.autoRepath = true;
                allyAgent.acceleration = 60f;
                allyAgent.angularSpeed = 720f;
                allyAgent.updatePosition = true;
                allyAgent.updateRotation = true;
            }

            var identifier = allyV2.GetComponent<EnemyIdentifier>();
            if (identifier != null)
                baseHealth = GetFloat(identifier, "health", -1f);

            // Reset so the next call applies the multiplier to this new instance, even if the
            // setting has not changed.
            lastHp = lastSpd = lastDmg = -1f;
            ApplyStatsIfChanged();

            LogDiagnostics(allyV2);
            Logger.LogInfo("Spawned friendly V2");
        }

        void MakeFriendly(GameObject v2)
        {
            var id = v2.GetComponent<EnemyIdentifier>();
            if (id == null)
            {
                Logger.LogWarning("V2 has no EnemyIdentifier");
                return;
            }

            // Each member is set by name; if one is missing, SetMember logs a warning and the
            // others are still set.
            SetMember(id, "ignorePlayer", true);
            SetMember(id, "attackEnemies", true);
            SetMember(id, "dontCountAsKills", true);
        }

        void ApplyStatsIfChanged()
        {
            if (allyV2 == null) return;

            float hpMult = Mathf.Max(0.01f, V2Config.HealthMultiplier);

            // Health is rewritten only when the multiplier changes. For example, a base of 10 and
            // a multiplier of 2 writes 20 once, and the next checks skip it.
            if (!Mathf.Approximately(hpMult, lastHp))
            {
                if (baseHealth > 0f)
                {
                    float health = baseHealth * hpMult;
                    var identifier = allyV2.GetComponent<EnemyIdentifier>();
                    if (identifier != null)
                        SetMember(identifier, "health", health);

                    // Also writes health to any component whose type is named Machine, matching by
                    // type name only.
                    foreach (var c in allyV2.GetComponents<Component>())
                        if (c != null && c.GetType().Name == "Machine")
                            SetMember(c, "health", health);
                }
                // Recorded even when baseHealth is unknown, so no new attempt is made until the
                // multiplier changes.
                lastHp = hpMult;
            }
        }

        void FollowPlayer(Transform player)
        {
            float distance = Vector3.Distance(allyV2.transform.position, player.position);

            if (V2Config.TeleportWhenFar && distance > teleportDistance)
            {
                TeleportToPlayer(player);
                return;
            }

            // Movement since the previous check, about 0.25 s ago, used to detect that the ally is
            // stuck.
            float moved = Vector3.Distance(allyV2.transform.position, lastCheckPos);
            lastCheckPos = allyV2.transform.position;

            // Only counts as stuck when the ally is still far (over 8 units) and has moved less
            // than half a unit; any progress resets the count.
            if (distance > 8f && moved < 0.5f)
                stuckTimer += 0.25f;
            else
                stuckTimer = 0f;

            if (V2Config.TeleportWhenFar && stuckTimer >= stuckSeconds)
            {
                Logger.LogInfo("V2 stuck, teleporting to player");
                TeleportToPlayer(player);
                return;
            }

            // The stuck and distance logic above still runs when the agent is missing or off the
            // NavMesh; only path steering needs the agent.
            if (allyAgent == null || !allyAgent.enabled || !allyAgent.isOnNavMesh) return;

            if (distance > stopDistance)
            {
                Vector3 dest = player.position;
                NavMeshHit hit;
                // If no NavMesh point lies within 30 units of the player, this check is skipped
                // and the agent keeps its previous destination.
                if (NavMesh.SamplePosition(player.position, out hit, 30f, NavMesh.AllAreas))
                    dest = hit.position;
                else
                    return;

                float sMult = Mathf.Max(0.1f, V2Config.SpeedMultiplier);

                allyAgent.isStopped = false;
                allyAgent.speed = (distance > runDistance ? baseRunSpeed : baseWalkSpeed) * sMult;
                allyAgent.stoppingDistance = stopDistance;
                // The destination is sent again on every check, so it follows the player as they
                // move.
                allyAgent.SetDestination(dest);
            }
            else
            {
                allyAgent.isStopped = true;
            }
        }

        void TeleportToPlayer(Transform player)
        {
            Vector3 pos = player.position + player.right * 3f;

            NavMeshHit hit;
            if (NavMesh.SamplePosition(pos, out hit, 30f, NavMesh.AllAreas))
                pos = hit.position;

            // Warp is tried first because it moves the agent along with the transform.
            bool warped = false;
            if (allyAgent != null && allyAgent.enabled)
                warped = allyAgent.Warp(pos);

            if (!warped)
            {
                bool agentEnabled = allyAgent != null && allyAgent.enabled;
                if (allyAgent != null)
                    allyAgent.enabled = false;

                allyV2.transform.position = pos;

                var rb = allyV2.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.position = pos;
                    rb.velocity = Vector3.zero;
                }

                if (allyAgent != null)
                    allyAgent.enabled = agentEnabled;
            }

            // Resets stuck tracking so the jump is not counted as movement, or as being stuck, on
            // the next check.
            stuckTimer = 0f;
            lastCheckPos = allyV2.transform.position;
        }

        void LateUpdate()
        {
            if (allyV2 == null || allyAgent == null || allyAnim == null) return;

            // This runs every frame, not only on the 0.25 s checks, so the animation follows the
            // agent's velocity without lag.
            bool walking = allyAgent.enabled && allyAgent.isOnNavMesh &&
                           !allyAgent.isStopped && allyAgent.velocity.magnitude > 0.5f;

            foreach (var p in allyAnim.parameters)
            {
                // Parameters are matched by lowercase substring. For example, a bool named
                // "IsRunning" matches "run" and is set to the walking state.
                string lname = p.name.ToLowerInvariant();

                if (p.type == AnimatorControllerParameterType.Bool)
                {
                    bool isMoveBool = lname.Contains("run") || lname.Contains("walk") || lname.Contains("move");
                    if (isMoveBool)
                        allyAnim.SetBool(p.name, walking);
                    else if (walking && (lname.Contains("slid") || lname.Contains("fall") || lname.Contains("inair")))
                        allyAnim.SetBool(p.name, false);
                }
                else if (p.type == AnimatorControllerParameterType.Float)
                {
                    if (lname.Contains("speed") || lname.Contains("velocity"))
                        allyAnim.SetFloat(p.name, allyAgent.velocity.magnitude);
                }
            }

            // Also forces the chosen states directly, and skips this while a transition is in
            // progress so it does not restart the crossfade every frame.
            if (runState != null)
            {
                var info = allyAnim.GetCurrentAnimatorStateInfo(0);
                if (walking)
                {
                    if (!info.IsName(runState) && !allyAnim.IsInTransition(0))
                        allyAnim.CrossFade(runState, 0.1f);
                }
                else if (idleState != null && info.IsName(runState) && !allyAnim.IsInTransition(0))
                {
                    // Returns to idle only if the run state is the one playing, leaving other
                    // states such as attacks alone.
                    allyAnim.CrossFade(idleState, 0.15f);
                }
            }

            // The timer keeps running while the ally is idle, so the first walking frame after 3 s
            // logs at once.
            animDebugTimer += Time.deltaTime;
            if (walking && animDebugTimer >= 3f)
            {
                animDebugTimer = 0f;
                LogAnimatorState();
            }
        }

        void FindStates()
        {
            runState = null;
            idleState = null;
            if (allyAnim == null || allyAnim.runtimeAnimatorController == null) return;

            string walkClip = null;
            foreach (var clip in allyAnim.runtimeAnimatorController.animationClips)
            {
                string cname = clip.name.ToLowerInvariant();
                // Only clips whose name is also a state on layer 0 are used, because CrossFade
                // needs a state name.
                if (!allyAnim.HasState(0, Animator.StringToHash(clip.name))) continue;
                // The else-if chain gives each clip at most one role, checked in the order run,
                // walk, idle; a clip named "run_idle" becomes run.
                if (runState == null && (cname.Contains("run") || cname.Contains("sprint") || cname.Contains("jog")))
                    runState = clip.name;
                else if (walkClip == null && cname.Contains("walk"))
                    walkClip = clip.name;
                else if (idleState == null && cname.Contains("idle"))
                    idleState = clip.name;
            }
            // If no run-like clip is found, the walk clip is used as the moving state; if neither
            // exists, LateUpdate skips the crossfades.
            if (runState == null) runState = walkClip;
            Logger.LogInfo("Animation states chosen: run=" + runState + " idle=" + idleState);
        }

        void LogAnimatorState()
        {
            string info = "[AnimState] speed=" + allyAgent.velocity.magnitude.ToString("F1") + " clips=";
            foreach (var c in allyAnim.GetCurrentAnimatorClipInfo(0))
                info += c.clip.name + ",";
            info += " params=";
            foreach (var p in allyAnim.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Bool)
                    info += p.name + "=" + allyAnim.GetBool(p.name) + ",";
                else if (p.type == AnimatorControllerParameterType.Float)
                    info += p.name + "=" + allyAnim.GetFloat(p.name).ToString("F2") + ",";
                else if (p.type == AnimatorControllerParameterType.Int)
                    info += p.name + "=" + allyAnim.GetInteger(p.name) + ",";
            }
            Logger.LogInfo(info);
        }

        void LogDiagnostics(GameObject v2)
        {
            Logger.LogInfo("=== V2 diagnostics ===");

            // Passing true includes inactive children in the listing.
            foreach (var c in v2.GetComponentsInChildren<Component>(true))
                if (c != null)
                    Logger.LogInfo("Component: " + c.GetType().Name + " on " + c.gameObject.name);

            if (allyAgent != null)
                Logger.LogInfo("Agent: enabled=" + allyAgent.enabled + " onNavMesh=" + allyAgent.isOnNavMesh +
                               " updatePosition=" + allyAgent.updatePosition + " speed=" + allyAgent.speed +
                               " height=" + allyAgent.height + " radius=" + allyAgent.radius);
            else
                Logger.LogWarning("V2 has NO NavMeshAgent");

            if (allyAnim != null && allyAnim.runtimeAnimatorController != null)
            {
                string clips = "";
                foreach (var clip in allyAnim.runtimeAnimatorController.animationClips)
                    clips += clip.name + ", ";
                Logger.LogInfo("All animation clips: " + clips);
            }

            var rb = v2.GetComponent<Rigidbody>();
            if (rb != null)
                Logger.LogInfo("Rigidbody: kinematic=" + rb.isKinematic);

            if (allyAnim != null)
            {
                foreach (var p in allyAnim.parameters)
                    Logger.LogInfo("Animator param: " + p.name + " (" + p.type + ")");
            }
            else
                Logger.LogWarning("V2 has NO Animator");
        }

        void SetMember(object target, string name, object value)
        {
            var t = target.GetType();
            var field = t.GetField(name, Flags);
            if (field != null)
            {
                // Convert.ChangeType turns the boxed value into the member's type, such as a float
                // health for a double field; a failed conversion is logged.
                try { field.SetValue(target, Convert.ChangeType(value, field.FieldType)); }
                catch (Exception e) { Logger.LogWarning("Could not set " + name + ": " + e.Message); }
                return;
            }

            var prop = t.GetProperty(name, Flags);
            // Properties are tried only when no field has the name, and read-only properties are
            // reported as not found.
            if (prop != null && prop.CanWrite)
            {
                try { prop.SetValue(target, Convert.ChangeType(value, prop.PropertyType), null); }
                catch (Exception e) { Logger.LogWarning("Could not set " + name + ": " + e.Message); }
            }
            else
                Logger.LogWarning("Member not found on " + t.Name + ": " + name);
        }

        float GetFloat(object target, string name, float fallback)
        {
            var t = target.GetType();
            var field = t.GetField(name, Flags);
            // Any read or conversion error falls through to the property lookup and then to the
            // fallback, so this method never throws.
            if (field != null) { try { return Convert.ToSingle(field.GetValue(target)); } catch { } }

            var prop = t.GetProperty(name, Flags);
            if (prop != null && prop.CanRead) { try { return Convert.ToSingle(prop.GetValue(target, null)); } catch { } }

            return fallback;
        }

        void CallMethod(object target, string name)
        {
            var method = target.GetType().GetMethod(name, Flags, null, Type.EmptyTypes, null);
            if (method == null) { Logger.LogWarning("Method not found on " + target.GetType().Name + ": " + name); return; }
            try { method.Invoke(target, null); }
            catch (Exception e) { Logger.LogWarning("Could not call " + name + ": " + e.Message); }
        }

        GameObject FindV2Prefab()
        {
            // Searches every loaded GameObject, including inactive ones, and returns the first one
            // named exactly "V2" that has an EnemyIdentifier.
            foreach (var obj in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (obj == null || obj.name != "V2")
                    continue;

                if (obj.GetComponent<EnemyIdentifier>() == null)
                    continue;

                return obj;
            }

            return null;
        }
    }
}
