/*
 * Plain stand-in for the game, which is not rebuilt here: the members that the patches name, and
 * the game's own rules that they change, so that each patch's effect can be seen. The world is a
 * line of biome bands along x. A plant checks its health (wrong biome, too hot, too cold) and then
 * grows, or waits or dies when it can't; the player's placement ghost is refused outside its
 * piece's biomes. The three patched methods are never inlined, so a patch always takes effect.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    /// <summary>
    /// The ground from x = n to n + 1 lies in the biome whose value is n.
    /// </summary>
    public static Biome FindBiome(Vector3 point) => (Biome)(int)point.x;
}

public class ZDO
{
    private readonly int m_prefab;

    public ZDO(string prefabName)
    {
        // A hash that stays the same from one run to the next, unlike string.GetHashCode.
        int hash = 5381;
        foreach (char c in prefabName)
        {
            hash = hash * 33 + c;
        }
        m_prefab = hash;
    }

    public int GetPrefab() => m_prefab;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

public class Pickable : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public Heightmap.Biome m_onlyInBiome;
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        WrongBiome,
        TooHot,
        TooCold
    }

    public Heightmap.Biome m_biome;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public bool m_destroyIfCantGrow;

    private ZNetView m_nview;
    private Status m_status;
    private bool m_grown;

    public bool IsGrown() => m_grown;

    /// <summary>
    /// One growth step, as the game's update runs it: the health is checked, then the plant grows,
    /// waits or dies. Gives the status that the check found.
    /// </summary>
    public Status UpdateGrowth()
    {
        UpdateHealth(0);
        Grow();
        return m_status;
    }

    private void Awake()
    {
        m_nview = gameObject.GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHealth(double timeSincePlanted)
    {
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        if ((biome & m_biome) == 0)
        {
            m_status = Status.WrongBiome;
        }
        else if (biome == Heightmap.Biome.AshLands && !m_tolerateHeat)
        {
            m_status = Status.TooHot;
        }
        else if ((biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) && !m_tolerateCold)
        {
            m_status = Status.TooCold;
        }
        else
        {
            m_status = Status.Healthy;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Grow()
    {
        if (m_status == Status.Healthy)
        {
            m_grown = true;
        }
        else if (m_destroyIfCantGrow)
        {
            Destroy(gameObject);
        }
    }
}

public class Player : MonoBehaviour
{
    public enum PlacementStatus
    {
        Valid,
        WrongBiome
    }

    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;

    /// <summary>
    /// The frame's placement update: the ghost, where it stands, is checked and its status given.
    /// </summary>
    public PlacementStatus UpdatePlacement(GameObject ghost)
    {
        m_placementGhost = ghost;
        UpdatePlacementGhost(false);
        return m_placementStatus;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = m_placementGhost.GetComponent<Piece>();
        Heightmap.Biome biome = Heightmap.FindBiome(m_placementGhost.transform.position);
        m_placementStatus = piece != null && piece.m_onlyInBiome != 0 && (biome & piece.m_onlyInBiome) == 0
            ? PlacementStatus.WrongBiome
            : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        // The game colours the ghost here; the stand-in has nothing to draw.
    }
}
