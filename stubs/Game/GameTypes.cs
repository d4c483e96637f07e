// Stand-ins for the game's own types (global namespace). The plug-in reaches their fields by
// reflection, so the names are exactly these.
using UnityEngine;

/// <summary>The player.</summary>
public class NewMovement : MonoBehaviour { }

public class EnemyIdentifier : MonoBehaviour
{
    public float health;
    public bool ignorePlayer, attackEnemies, dontCountAsKills;
}

public class Machine : MonoBehaviour
{
    public float health;
}
