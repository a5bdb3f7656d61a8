/*
 * One test a job of the mod, each on a game built anew and run as the loader and the game run it.
 * The mod keeps its prefabs and the iron sights flag in statics, so all tests sit in one class,
 * which xunit runs one test at a time.
 */
using System;
using System.Linq;
using System.Reflection;

using TLDLoader;
using UnityEngine;
using Xunit;

using Object = UnityEngine.Object;

public class SniperTests {
    class IronSights : Mod {
        public override string ID => "Example_Iron_Sights_Mod";
        public override string Name => "Iron sights";
        public override string Author => "tests";
        public override string Version => "1";
    }

    /// <summary>
    /// The loader's steps on a game built anew: list the mods, call their hooks, then run frames
    /// that also call every mod's Update. The iron sights flag is cleared as a new game start does.
    /// </summary>
    static Action<int> Load(bool sights = false, string folder = null) {
        typeof(Sniper.Sniper).GetField("HasAimdownSightsMod", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Game.Build();
        ModLoader.ModsFolder = folder ?? AppContext.BaseDirectory;
        ModLoader.LoadedMods.Clear();
        ModLoader.LoadedMods.Add(new Sniper.Sniper());
        if (sights) {
            ModLoader.LoadedMods.Add(new IronSights());
        }
        ModLoader.LoadedMods.Where(m => m.LoadInMenu).ToList().ForEach(m => m.OnMenuLoad());
        ModLoader.LoadedMods.Where(m => m.LoadInDB).ToList().ForEach(m => m.dbLoad());
        return frames => {
            for (int i = 0; i < frames; ++i) {
                Engine.Frame(1 / 60f);
                ModLoader.LoadedMods.ForEach(m => m.Update());
            }
        };
    }

    [Fact]
    public void MenuLoadGivesSpawnedGunAndAmmoTheBundlesModels() {
        var frames = Load();
        GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
        GameObject ammo = Object.Instantiate(itemdatabase.d.gbbgunammo);
        frames(1);
        Assert.NotNull(gun.transform.Find("SniperPrefab/ScopeRoot/ScopeCap"));
        Assert.Equal(5, ammo.transform.Find("SniperClipPrefab/Bullets").childCount);
    }
}
