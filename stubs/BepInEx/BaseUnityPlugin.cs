// Replacement for BepInEx's plug-in base, attributes, loader and log source.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is ignored and no Version property is kept, unlike BepInEx, which
        /// stores it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored, so nothing is checked or ordered; BepInEx's Chainloader
        /// loads a plug-in only after its hard dependencies.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The game's folder is the current one.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Each [BepInPlugin] class of the assembly starts on its own GameObject.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                {
                    plugins.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
                }
            }

            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + sourceName + "] " + data);
        }
    }
}
