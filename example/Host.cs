// The start: does the game's and the mod loader's part for src/Plugin.cs on the stand-ins in stubs/. It
// lays out a small level, loads the plug-in as the loader does and plays frames on typed commands.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Configgy;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using V2Companion;

public static class Host
{
    public const float Frame = 0.02f;
    public static GameObject Prefab;
    public static NewMovement Player;

    static void Main()
    {
        MakePrefab();
        LoadPlugin();
        LoadScene();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A bad command is said, and the game goes on.
            try { Console.WriteLine(Run(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
    }

    static string Run(string[] w)
    {
        switch (w.Length > 0 ? w[0] : "")
        {
            case "wait":
                Wait(Number(w[1]));
                return "waited " + w[1] + " s";
            case "move":
                Player.transform.position = new Vector3(Number(w[1]), Number(w[2]), Number(w[3]));
                return "player at " + Player.transform.position;
            case "set":
                return Set(w[1], w[2]);
            case "load":
                LoadScene();
                return "scene loaded";
            case "status":
                return Status();
            default:
                return "commands: wait S, move X Y Z, set NAME VALUE, load, status";
        }
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The "V2" prefab: an inactive asset that survives scene loads.</summary>
    public static void MakePrefab()
    {
        Prefab = new GameObject("V2");
        Prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Prefab);
        Prefab.AddComponent<EnemyIdentifier>().health = 10f;
        Prefab.AddComponent<Machine>().health = 10f;
        Prefab.AddComponent<NavMeshAgent>();
        Prefab.AddComponent<Rigidbody>();
        var model = new GameObject("V2Model");
        model.transform.SetParent(Prefab.transform);
        model.AddComponent<Animator>().runtimeAnimatorController = Controller("Idle", "Walk", "Run");
    }

    /// <summary>A controller with a layer-0 state for each clip, the first being the default.</summary>
    public static RuntimeAnimatorController Controller(params string[] clips) => new RuntimeAnimatorController
    {
        animationClips = clips.Select(c => new AnimationClip { name = c }).ToArray(),
        states = clips,
        parameters = new[]
        {
            new AnimatorControllerParameter { name = "Running", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "Sliding", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "Speed", type = AnimatorControllerParameterType.Float },
        },
    };

    /// <summary>As the mod loader does: the plug-in on an object of its own that survives scene loads.</summary>
    public static Plugin LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<Plugin>();
    }

    /// <summary>
    /// The level: a 100 x 100 NavMesh around the origin, an island east of it that cannot be walked to,
    /// and the player at the origin.
    /// </summary>
    public static void LoadScene()
    {
        SceneManager.LoadScene("Level");
        NavMesh.AddArea(new Vector3(-50f, 0f, -50f), new Vector3(50f, 0f, 50f));
        NavMesh.AddArea(new Vector3(60f, 0f, -10f), new Vector3(80f, 0f, 10f));
        Player = new GameObject("Player").AddComponent<NewMovement>();
    }

    public static void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / Frame); i++)
            Engine.Step(Frame);
    }

    /// <summary>Edits a setting in the plug-in's menu, as the user does. Out of line, as Configgy.dll may be missing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Set(string name, string value)
    {
        var menu = ConfigBuilder.Menus["V2 Companion"];
        var entry = menu.Entries.FirstOrDefault(e => e.Name == name);
        if (entry == null) return "no setting " + name;
        try { entry.Value = value; }
        catch (FormatException) { return "not a value for " + name + ": " + value; }
        return menu.MenuName + ": " + string.Join(", ", menu.Entries.Select(e => e.Name + " = " + e.Value));
    }

    public static GameObject Ally() => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "V2_Ally");

    public static string Status()
    {
        var ally = Ally();
        if (ally == null) return "no ally";
        var agent = ally.GetComponent<NavMeshAgent>();
        var anim = ally.GetComponentInChildren<Animator>();
        var info = anim.GetCurrentAnimatorStateInfo(0);
        var state = anim.runtimeAnimatorController.states.FirstOrDefault(info.IsName);
        return string.Format(CultureInfo.InvariantCulture,
            "ally at {0}, {1:F2} from the player; health {2} (EnemyIdentifier), {3} (Machine); agent speed {4}, stopped {5}, enabled {6}; animator state {7}",
            ally.transform.position, Vector3.Distance(ally.transform.position, Player.transform.position),
            ally.GetComponent<EnemyIdentifier>().health, ally.GetComponent<Machine>().health,
            agent.speed, agent.isStopped, agent.enabled, state);
    }
}
