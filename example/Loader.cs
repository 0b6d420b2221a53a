using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Fan.WarehouseEnergy.Example
{
    /// <summary>
    /// The mod loader's part: a manager object, and on it one component for each [BepInPlugin] type in the
    /// plug-in's assembly, with the PluginInfo that tells the plug-in where its DLL lies.
    /// </summary>
    public static class Loader
    {
        public static GameObject LoadPlugins(string pluginPath)
        {
            Assembly assembly = Assembly.LoadFrom(pluginPath);
            GameObject manager = new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false)))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = pluginPath };
                Console.WriteLine("[Message:   BepInEx] Loading [" + metadata.Name + " " + metadata.Version + "]");
                manager.AddComponent(type);
            }
            return manager;
        }
    }
}
