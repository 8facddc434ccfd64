// Stand-in for BepInEx's BaseUnityPlugin: gives a plug-in its Info, Logger and Config.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute.");
            }
            // This stub always makes and registers a new PluginInfo, while BepInEx reuses the one
            // the chainloader holds.
            Info = new PluginInfo(metadata, this);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
