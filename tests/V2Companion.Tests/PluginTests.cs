// One test a job of ../shared/jobs.md, then the rules the jobs rest on, all through Plugin as the start
// program joins it: loaded as the mod loader does, a scene loaded, frames stepped, settings edited in
// the menu that the plug-in's own Awake builds.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Configgy;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using V2Companion;
using Xunit;
using Object = UnityEngine.Object;

// The engine's state and V2Config's fields are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Receives everything the plug-in writes to Console, because the constructor redirects Console
    /// output here; the log assertions search this text.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    readonly Plugin plugin;

    // Each test starts from a clean engine, the default settings and the start program's level.
    public PluginTests()
    {
        // Destroys every GameObject from the previous test, so a leftover ally, prefab or player
        // cannot satisfy this test's lookups.
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
            Object.Destroy(go);
        // V2Config's fields are static and keep a previous test's edits, so they are put back to
        // the defaults here.
        V2Config.FriendlyV2Enabled = true;
        V2Config.TeleportWhenFar = false;
        V2Config.SpeedMultiplier = 1f;
        V2Config.HealthMultiplier = 1f;
        Console.SetOut(log);
        // The prefab must exist before the plug-in loads and the scene starts, since the spawn
        // search looks for it about 2 s after the scene loads.
        Host.MakePrefab();
        plugin = Host.LoadPlugin();
        Host.LoadScene();
    }

    static void MovePlayer(float x, float z) => Host.Player.transform.position = new Vector3(x, 0f, z);

    /// <summary>
    /// Reads the delegate behind SceneManager.sceneLoaded by reflection: null means no handler is
    /// subscribed, which is how unhooking on destroy is checked.
    /// </summary>
    static object SceneLoadedHandlers() =>
        typeof(SceneManager).GetField("sceneLoaded", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    [Fact]
    public void Loads_with_its_settings_and_unhooks_when_destroyed()
    {
        Assert.Contains("[Info   :V2 Companion] V2 Companion loaded", log.ToString());
        Assert.NotNull(SceneLoadedHandlers());
        Object.Destroy(plugin.gameObject);
        Assert.Null(SceneLoadedHandlers());
    }

    [Fact]
    public void Settings_menu_lists_the_four_fields_and_an_edit_applies_while_playing()
    {
        var menu = ConfigBuilder.Menus["V2 Companion"];
        Assert.Equal(new[] { "FriendlyV2Enabled", "TeleportWhenFar", "SpeedMultiplier", "HealthMultiplier" },
            menu.Entries.Select(e => e.Name));
        // Waits until the ally has spawned (between 1.9 and 2.3 s) so that the edit reaches a live
        // clone; 20 is the base health of 10 times 2.
        Host.Wait(2.5f);
        Host.Set("HealthMultiplier", "2");
        // Waits of 0.26 s after a change or a move give the plug-in time to apply it; every test
        // relies on that being enough.
        Host.Wait(0.26f);
        Assert.Equal(20f, Host.Ally().GetComponent<EnemyIdentifier>().health);
    }

    [Fact]
    public void Spawns_a_friendly_clone_2s_in_beside_the_player_on_the_NavMesh()
    {
        Host.Wait(1.9f);
        Assert.Null(Host.Ally());
        Host.Wait(0.4f);
        var ally = Host.Ally();
        Assert.True(ally.activeInHierarchy);
        // The clone is placed 3 units along x from the player, on the NavMesh.
        Assert.Equal(new Vector3(3f, 0f, 0f), ally.transform.position);
        var id = ally.GetComponent<EnemyIdentifier>();
        Assert.True(id.ignorePlayer && id.attackEnemies && id.dontCountAsKills);
        Assert.Equal(60f, ally.GetComponent<NavMeshAgent>().acceleration);
        Assert.Contains("=== V2 diagnostics ===", log.ToString());
        // Only the clone is changed: the prefab stays inactive and keeps ignorePlayer false.
        Assert.False(Host.Prefab.activeInHierarchy);
        Assert.False(Host.Prefab.GetComponent<EnemyIdentifier>().ignorePlayer);
    }

    [Fact]
    public void Without_a_prefab_the_search_is_tried_again_5s_later()
    {
        Object.Destroy(Host.Prefab);
        // The first search, near 2 s, finds no prefab; making one afterwards is only noticed at
        // the retry about 5 s later, so 7 s shows nothing and 8 s shows the ally.
        Host.Wait(3f);
        Host.MakePrefab();
        Host.Wait(4f);
        Assert.Null(Host.Ally());
        Host.Wait(1f);
        Assert.NotNull(Host.Ally());
    }

    [Fact]
    public void Turning_off_destroys_the_ally_and_on_spawns_a_fresh_one()
    {
        Host.Wait(2.5f);
        var first = Host.Ally();
        Host.Set("FriendlyV2Enabled", "false");
        Host.Wait(0.1f);
        // Compared with == rather than Assert.Null, because Unity's equality treats a destroyed
        // object as null while the reference itself is not.
        Assert.True(first == null);
        Host.Set("FriendlyV2Enabled", "true");
        Host.Wait(0.26f);
        Assert.NotNull(Host.Ally());
    }

    [Fact]
    public void Health_is_scaled_on_both_components_and_written_only_on_a_change()
    {
        Host.Set("HealthMultiplier", "1.5");
        Host.Wait(2.5f);
        var id = Host.Ally().GetComponent<EnemyIdentifier>();
        var machine = Host.Ally().GetComponent<Machine>();
        // 15 is the base health of 10 times 1.5, written to both EnemyIdentifier and Machine.
        Assert.Equal(15f, id.health);
        Assert.Equal(15f, machine.health);

        // Damage set by hand stays at 5 over a second, so health is only rewritten when the
        // multiplier changes, not on every check.
        id.health = 5f;
        Host.Wait(1f);
        Assert.Equal(5f, id.health);
        Host.Set("HealthMultiplier", "2");
        Host.Wait(0.26f);
        Assert.Equal(20f, id.health);
        Host.Set("HealthMultiplier", "0");
        Host.Wait(0.26f);
        // A multiplier of 0 still leaves a health of 0.1, so the scaled value has a floor.
        Assert.Equal(0.1f, machine.health, 5);
    }

    [Fact]
    public void Follows_at_walk_or_run_speed_and_stops_within_6()
    {
        Host.Set("SpeedMultiplier", "1.5");
        Host.Wait(2.5f);
        var agent = Host.Ally().GetComponent<NavMeshAgent>();
        MovePlayer(13f, 0f);
        Host.Wait(0.26f);
        // At 13 away the ally walks: 14 times 1.5 gives 21. It then stops 6 short of the player,
        // at x 7.
        Assert.Equal(21f, agent.speed);
        Host.Wait(1f);
        Assert.True(agent.isStopped);
        Assert.Equal(new Vector3(7f, 0f, 0f), agent.transform.position);

        MovePlayer(32f, 0f);
        Host.Wait(0.26f);
        // At 32 away it runs: 28 times 1.5 gives 42, heading for the player's spot.
        Assert.Equal(42f, agent.speed);
        Assert.Equal(new Vector3(32f, 0f, 0f), agent.destination);

        // More than 30 from the NavMesh: the old destination is kept.
        MovePlayer(0f, 200f);
        Host.Wait(0.26f);
        Assert.Equal(new Vector3(32f, 0f, 0f), agent.destination);
    }

    [Fact]
    public void Teleports_beyond_45_only_with_the_setting_on()
    {
        Host.Wait(2.5f);
        var ally = Host.Ally();
        MovePlayer(-40f, -40f);
        Host.Wait(0.26f);
        // With TeleportWhenFar off, the ally stays more than 45 away; turning it on moves it
        // beside the player at x -40 plus 3.
        Assert.True(Vector3.Distance(ally.transform.position, Host.Player.transform.position) > 45f);
        Host.Set("TeleportWhenFar", "true");
        Host.Wait(0.26f);
        Assert.Equal(new Vector3(-37f, 0f, -40f), ally.transform.position);
    }

    [Fact]
    public void Teleports_after_4s_stuck()
    {
        Host.Set("TeleportWhenFar", "true");
        Host.Wait(2.5f);
        var ally = Host.Ally();
        // The player on the island, which the ally cannot walk to.
        ally.transform.position = new Vector3(49f, 0f, 0f);
        MovePlayer(65f, 0f);
        // After 3.5 s stuck the ally has not yet jumped; by 5 s it has, to x 65 plus 3.
        Host.Wait(3.5f);
        Assert.True(ally.transform.position.x <= 50f);
        Host.Wait(1.5f);
        Assert.Equal(new Vector3(68f, 0f, 0f), ally.transform.position);
    }

    [Fact]
    public void Where_Warp_fails_the_transform_and_Rigidbody_are_moved()
    {
        Host.Set("TeleportWhenFar", "true");
        Host.Wait(2.5f);
        var ally = Host.Ally();
        var body = ally.GetComponent<Rigidbody>();
        body.velocity = new Vector3(1f, 1f, 1f);
        MovePlayer(0f, 200f);
        Host.Wait(0.26f);
        // The player is over 30 from the NavMesh, so Warp cannot place the agent; the transform
        // and the Rigidbody are set directly, the velocity is cleared and the agent stays enabled.
        Assert.Equal(new Vector3(3f, 0f, 200f), ally.transform.position);
        Assert.Equal(new Vector3(3f, 0f, 200f), body.position);
        Assert.Equal(Vector3.zero, body.velocity);
        Assert.True(ally.GetComponent<NavMeshAgent>().enabled);
    }

    [Fact]
    public void Animates_walking_then_fades_back_to_idle()
    {
        Host.Wait(5.5f);
        var anim = Host.Ally().GetComponentInChildren<Animator>();
        // Sliding is set by hand to check that starting to move clears it.
        anim.SetBool("Sliding", true);
        MovePlayer(30f, 0f);
        Host.Wait(0.26f);
        Assert.True(anim.GetBool("Running"));
        Assert.False(anim.GetBool("Sliding"));
        Assert.True(anim.GetFloat("Speed") > 0.5f);
        Assert.True(anim.GetCurrentAnimatorStateInfo(0).IsName("Run"));
        Assert.Contains("[AnimState]", log.ToString());

        // Three seconds after the ally catches up and stops, Running is false and the state has
        // faded back to Idle.
        Host.Wait(3f);
        Assert.False(anim.GetBool("Running"));
        Assert.True(anim.GetCurrentAnimatorStateInfo(0).IsName("Idle"));
    }

    [Fact]
    public void Walks_in_the_walk_state_when_there_is_no_run_clip()
    {
        // Changing the prefab's controller before the spawn means the clone copies it; with no Run
        // state, running falls back to Walk.
        Host.Prefab.GetComponentsInChildren<Animator>(true)[0].runtimeAnimatorController = Host.Controller("Idle", "Walk");
        Host.Wait(2.5f);
        MovePlayer(15f, 0f);
        Host.Wait(0.26f);
        Assert.True(Host.Ally().GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Walk"));
    }

    [Fact]
    public void A_new_scene_brings_a_fresh_ally_2s_in_with_health_read_again()
    {
        Host.Wait(2.5f);
        var old = Host.Ally();
        // The new ally reads the prefab's health again, 20 times 2 giving 40, instead of keeping
        // the old base of 10.
        Host.Prefab.GetComponent<EnemyIdentifier>().health = 20f;
        Host.Set("HealthMultiplier", "2");
        // Loading a scene destroys the old ally, and the new one again takes about 2 s to appear.
        Host.LoadScene();
        Assert.True(old == null);
        Host.Wait(1.9f);
        Assert.Null(Host.Ally());
        Host.Wait(0.4f);
        Assert.Equal(40f, Host.Ally().GetComponent<Machine>().health);
    }
}
