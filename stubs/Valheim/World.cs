// Stand-in for the game's world state: world keys, events, the player profile and its bed,
// effects (printed to the console, standing in for the renderer) and the localization table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

public enum GlobalKeys
{
    NoPortals,
    NoBossPortals,
    activeBosses
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public void SetGlobalKey(string name, string value)
    {
        m_globalKeys[name] = value;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.ContainsKey(name);
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return GetGlobalKey(key.ToString());
    }

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return m_globalKeys.TryGetValue(key.ToString(), out string text)
            && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

public class RandomEvent
{
}

public class RandEventSystem
{
    public static RandEventSystem instance;
    public RandomEvent m_bossEvent;

    public RandomEvent GetBossEvent()
    {
        return m_bossEvent;
    }
}

public class Game
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}

public class PlayerProfile
{
    /// <summary>
    /// A new random ID on every run; the game keeps the ID saved with the profile.
    /// </summary>
    private readonly long m_playerID = Random.Shared.NextInt64();
    private Vector3? m_customSpawnPoint;

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public bool HaveCustomSpawnPoint()
    {
        return m_customSpawnPoint.HasValue;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return m_customSpawnPoint.GetValueOrDefault();
    }

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_customSpawnPoint = point;
    }

    public void ClearCustomSpawnPoint()
    {
        m_customSpawnPoint = null;
    }
}

public class Bed : MonoBehaviour
{
    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        return profile.HaveCustomSpawnPoint() && profile.GetCustomSpawnPoint().Equals(transform.position);
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Prints lines instead of spawning the effect prefabs, and returns nothing where the game's
    /// Create returns the spawned objects.
    /// </summary>
    public void Create(Vector3 basePos, Quaternion baseRot)
    {
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled)
            {
                Console.WriteLine("Effect " + effect.m_prefab.name + (effect.m_attach ? " attached" : "") + " at " + basePos);
            }
        }
    }

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    private Localization()
    {
        AddWord("English", "msg_blocked", "Something here blocks portals");
        AddWord("English", "msg_blockedbyboss", "A boss is near; the way is blocked");
        AddWord("English", "msg_noteleport", "You carry something that cannot pass a portal");
    }

    public void SetLanguage(string language)
    {
        m_language = language;
    }

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.ContainsKey(language))
        {
            m_languages[language] = new Dictionary<string, string>();
        }

        m_languages[language][key] = text;
    }

    // Each $token becomes its text in the current language, else in English, else stays as it is.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match => Find(m_language, match.Groups[1].Value)
            ?? Find("English", match.Groups[1].Value) ?? match.Value);
    }

    private string Find(string language, string key)
    {
        return m_languages.TryGetValue(language, out Dictionary<string, string> words)
            && words.TryGetValue(key, out string text) ? text : null;
    }
}
