// Stand-in for the game's own types that the plug-in calls, with only what it and its hosts use.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<string, GameObject> namedPrefabs = new Dictionary<string, GameObject>();

    // Unity calls this when a world loads: the prefabs are registered by name.
    private void Awake()
    {
        foreach (GameObject prefab in m_prefabs)
        {
            namedPrefabs[prefab.name] = prefab;
        }
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        namedPrefabs.TryGetValue(name, out prefab);
        return prefab;
    }
}

public class Character : MonoBehaviour
{
    public EffectList m_deathEffects = new EffectList();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class Ragdoll : MonoBehaviour
{
}

public class RandomFlyingBird : MonoBehaviour
{
}
