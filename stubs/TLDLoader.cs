/*
 * Stand-in for the game's mod loader (namespace TLDLoader), which can't be had here: the Mod base
 * class that mods derive from, the list of loaded mods and the loading of a mod's asset bundle.
 * Calling the hooks in the loader's order is left to whoever runs the mods (the example, the tests).
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace TLDLoader {
    public abstract class Mod {
        public abstract string ID { get; }
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract string Version { get; }

        public virtual bool UseAssetsFolder => false;
        public virtual bool LoadInMenu => false;
        public virtual bool LoadInDB => false;

        public virtual void OnMenuLoad() { }
        public virtual void dbLoad() { }
        public virtual void Update() { }
    }

    public static class ModLoader {
        public static List<Mod> LoadedMods = new List<Mod>();

        /// <summary>The folder that holds Assets/: the running program's own.</summary>
        public static string ModsFolder = AppContext.BaseDirectory;
    }

    public static class LoadAssets {
        /// <summary>Reads Assets/(mod ID)/(name) under the mods folder; null when it is missing.</summary>
        public static AssetBundle LoadBundle(Mod mod, string name) {
            return AssetBundle.LoadFromFile(Path.Combine(ModLoader.ModsFolder, "Assets", mod.ID, name));
        }
    }
}
