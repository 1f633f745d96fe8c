// The game's stand-in (the game is not to be had here): the classes of Assembly-CSharp that the
// plugins patch or poll, with only the members they read or patch. Each patched method is kept from
// being inlined, so that the JIT cannot compile it past Harmony's patch.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The style meter; rank index 0 to 7 = D C B A S SS SSS ULTR.</summary>
public class StyleHUD : MonoBehaviour
{
    public int rankIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AscendRank()
    {
        if (rankIndex < 7) rankIndex++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DescendRank()
    {
        if (rankIndex > 0) rankIndex--;
    }
}

/// <summary>V1, the player.</summary>
public class NewMovement : MonoBehaviour
{
    public int hp = 100;
    public bool dead;
    public bool activated = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage)
    {
        hp = System.Math.Max(0, hp - damage);
        if (hp == 0) dead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Respawn()
    {
        hp = 100;
        dead = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Slam()
    {
    }
}

public class EnemyIdentifier : MonoBehaviour
{
    public string enemyType;
    public bool dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death()
    {
        dead = true;
    }
}

public enum FistType { Standard, Heavy }

/// <summary>V1's arm; the heavy type is the knuckleblaster.</summary>
public class Punch : MonoBehaviour
{
    public FistType type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParryProjectile(GameObject projectile)
    {
    }
}

public class SubtitleController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplaySubtitle(string caption)
    {
    }
}

public class V2 : MonoBehaviour
{
    public bool escaping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Escape()
    {
        escaping = true;
    }
}

public class Nailgun : MonoBehaviour
{
}

public class Coin : MonoBehaviour
{
}

public enum HookState { Idle, Throwing }

/// <summary>The whiplash arm: a throw lasts half a second, then the arm is idle again.</summary>
public class HookArm : MonoBehaviour
{
    public HookState state;
    private float throwEnd;

    public void Throw()
    {
        state = HookState.Throwing;
        throwEnd = Time.unscaledTime + 0.5f;
    }

    private void Update()
    {
        if (state == HookState.Throwing && Time.unscaledTime >= throwEnd) state = HookState.Idle;
    }
}

/// <summary>An item lying in the level; picking it up takes it away.</summary>
public class ItemPickUp : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp()
    {
        Destroy(gameObject);
    }
}
