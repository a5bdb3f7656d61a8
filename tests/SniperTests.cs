/*
 * One test a job of the mod, each on a game built anew and run as the loader and the game run it.
 * The mod keeps its prefabs and the iron sights flag in statics, so all tests sit in one class,
 * which xunit runs one test at a time.
 */
using System;
using System.IO;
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
        // The flag is private and static, so it survives between tests; it is reset through
        // reflection so that one test loading the sights mod cannot change the next.
        typeof(Sniper.Sniper).GetField("HasAimdownSightsMod", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Game.Build();
        // The empty bundle test writes its file at Assets/Sniper/sniper under the folder it passes
        // here, so that is where this folder is expected to hold the bundle.
        ModLoader.ModsFolder = folder ?? AppContext.BaseDirectory;
        ModLoader.LoadedMods.Clear();
        ModLoader.LoadedMods.Add(new Sniper.Sniper());
        if (sights) {
            ModLoader.LoadedMods.Add(new IronSights());
        }
        // ToList is needed because ForEach is a List method. Menu hooks run before database hooks,
        // as in the loader.
        ModLoader.LoadedMods.Where(m => m.LoadInMenu).ToList().ForEach(m => m.OnMenuLoad());
        ModLoader.LoadedMods.Where(m => m.LoadInDB).ToList().ForEach(m => m.dbLoad());
        // Each frame runs the engine step first and then every mod's Update, so a mod sees the
        // game state of that frame.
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
        // The gun is spawned after loading, so it copies the database prefab as the mod left it.
        GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
        GameObject ammo = Object.Instantiate(itemdatabase.d.gbbgunammo);
        frames(1);
        Assert.NotNull(gun.transform.Find("SniperPrefab/ScopeRoot/ScopeCap"));
        // Five bullet models, one for each round a clip can hold.
        Assert.Equal(5, ammo.transform.Find("SniperClipPrefab/Bullets").childCount);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public void RifleRebuildKeepsOrRemovesTheScopeByIdInSave(int id, bool scopeKept) {
        var frames = Load();
        // The scripts sit on the database prefabs, so every later Instantiate copy carries them.
        Assert.NotNull(itemdatabase.d.gbbgun.GetComponent<Sniper.Sniper.SniperRifleScript>());
        Assert.NotNull(itemdatabase.d.gbbgunammo.GetComponent<Sniper.Sniper.SniperAmmoScript>());
        GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
        // Id 1 keeps the scope and id 2 removes it, as the inline data pairs them.
        gun.GetComponent<tosaveitemscript>().idInSave = id;
        frames(2);

        Transform tus = gun.transform.Find("Tus"), rifle = gun.transform.Find("SniperPrefab");
        // Index 0 of the game's shared ammo tables takes the rifle's round: 0.025 mass and 641.3
        // velocity.
        Assert.Equal(0.025f, mainscript.ammoMass[0]);
        Assert.Equal(641.3f, mainscript.ammoVelocity[0]);
        // The shot sound is the same clip object the magnum uses.
        Assert.Same(itemdatabase.d.gmagnum.GetComponent<weaponscript>().OneShotClip, gun.GetComponent<weaponscript>().OneShotClip);
        // The old model's renderers are switched off but its objects stay, so the game's own
        // transforms still exist under Tus.
        Assert.All(tus.Find("LEGPUSKA").GetComponentsInChildren<MeshRenderer>(), r => Assert.False(r.enabled));
        Assert.False(tus.Find("Barrel/BBAmmo").gameObject.activeSelf);
        Assert.False(tus.Find("Barrel/CsuszoCucc/BARREL.001").gameObject.activeSelf);
        // Comparing the three-decimal string rounds away float noise below a thousandth.
        Assert.Equal("(0.000, 0.030, -0.010)", tus.Find("LHPosAmmo").localPosition.ToString());
        // Names are gathered in order from the root, partconmetal and partconwood condition
        // scripts, and the sequence must match in that order.
        Assert.Equal(new[] { "Barrel", "Sights", "Trigger", "Triggerguard", "ScopeHolder", "Bolt", "Scope", "ScopeCap", "Stock" },
            new[] { gun.transform, gun.transform.Find("partconmetal"), gun.transform.Find("partconwood") }
                .SelectMany(t => t.GetComponent<partconditionscript>().renderers.Select(r => r.name)));
        Assert.Equal(new[] { "plastic", "metals", "wood" }, new[] { "Barrel", "Bolt", "Stock" }.Select(n => rifle.Find(n).GetComponent<MeshRenderer>().material.name));
        Assert.Same(Sniper.Sniper.SniperRifleScript.BulletMat, rifle.Find("Bullet/Casing").GetComponent<MeshRenderer>().material);

        // The lens is a binocular object fixed to the scope. Pickup, rigidbody, condition and mass
        // parts are removed, and it is marked removeFromMemory.
        Transform lens = rifle.Find("ScopeRoot/RearLensAttach/AttachedBinocs");
        Assert.True(lens.GetComponent<tosaveitemscript>().removeFromMemory);
        Assert.Null(lens.GetComponent<pickupable>());
        Assert.Null(lens.GetComponent<Rigidbody>());
        Assert.Null(lens.GetComponent<partconditionscript>());
        Assert.Null(lens.GetComponent<massScript>());
        // Only the ScopeRoot's active state differs between the two ids.
        Assert.Equal(scopeKept, rifle.Find("ScopeRoot").gameObject.activeSelf);
    }

    [Fact]
    public void BoltTriggerAndCapFollowTheGunsState() {
        var frames = Load();
        GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
        gun.GetComponent<tosaveitemscript>().idInSave = 1;
        // With FRValue at 0.5 the bolt is expected at 45 degrees on x.
        gun.GetComponent<weaponscript>().FRValue = 0.5f;
        // The old trigger plate's 20 degree turn should show on the rifle's trigger.
        gun.transform.Find("Tus/LEGPUSKA/Plane.004").localRotation = Quaternion.Euler(20, 0, 0);
        // LHPosR is moved off its place so the check below shows it was placed at the bolt's hand
        // point, not left where it was.
        gun.transform.Find("Tus/Rot01P/Rot01/Rot2P/Rot02/LHPosR").localPosition = new Vector3(0.1f, 0, 0);
        frames(2);

        Transform rifle = gun.transform.Find("SniperPrefab");
        Assert.Equal(45f, rifle.Find("Bolt").localEulerAngles.x, 3);
        // The left hand target now sits under Bolt/BoltHandPos at that point's world position.
        Assert.Equal(rifle.Find("Bolt/BoltHandPos").position.ToString(), rifle.Find("Bolt/BoltHandPos/LHPosR").position.ToString());
        Assert.Equal(20f, rifle.Find("TriggerRoot/Trigger").localEulerAngles.x, 3);
        // Read back in the 0 to 360 range, 360 - 195 gives 165, the cap's resting angle.
        Assert.Equal(360f - 195f, rifle.Find("ScopeRoot/ScopeCap").localEulerAngles.z, 3);
    }

    [Fact]
    public void ScopeCapTurnsTheScopeAndTheZoomIsSetUpOnce() {
        var frames = Load();
        GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
        gun.GetComponent<tosaveitemscript>().idInSave = 1;
        frames(3);

        Transform cap = gun.transform.Find("SniperPrefab/ScopeRoot/ScopeCap");
        tavcsoscript scope = gun.GetComponentInChildren<tavcsoscript>();
        RenderTexture zoomed = scope.rt;
        // The zoom target is a 2048 by 2048 texture, drawn by a 75 degree camera and shown on
        // every renderer in R.
        Assert.Equal(2048, zoomed.width);
        Assert.Equal(2048, zoomed.height);
        Assert.Same(zoomed, scope.CamR.targetTexture);
        Assert.Equal(75f, scope.CamR.fieldOfView, 3);
        Assert.All(scope.R, r => Assert.Same(zoomed, r.material.mainTexture));

        usablescript cover = cap.GetComponent<usablescript>();
        // Setting turned and invoking the event acts as the player using the cap.
        cover.turned = true;
        cover.turnedEvent.Invoke();
        frames(1);
        // The first use turns the cap to 0 degrees.
        Assert.Equal(0f, cap.localEulerAngles.z, 3);
        cover.turnedEvent.Invoke();
        frames(1);
        // A second use returns it to 165 and clears turned, so the cap toggles.
        Assert.Equal(165f, cap.localEulerAngles.z, 3);
        Assert.False(cover.turned);
        // Toggling keeps the same texture instance and field of view, so the zoom is not built
        // again.
        Assert.Same(zoomed, scope.rt);
        Assert.Equal(75f, scope.CamR.fieldOfView, 3);
    }

    [Fact]
    public void AimingMovesPartsOnlyWithTheIronSightsModAndTheGunInHand() {
        // Each pass loads a new game, so the flag and the gun start over.
        foreach (bool sights in new[] { false, true }) {
            var frames = Load(sights);
            frames(1);
            GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
            gun.GetComponent<tosaveitemscript>().idInSave = 1;
            mainscript.M.player.inHandP = gun.GetComponent<pickupable>();
            Transform part = gun.transform.Find("Tus/LHPosAmmo");
            frames(1);
            mainscript.M.player.input.rmb = true;
            // 200 frames, about 3.3 seconds at 1/60 s, let any easing settle. With the sights mod
            // the part drops to -0.067 on y; without it nothing moves.
            frames(200);
            Assert.Equal(sights ? "(0.000, -0.067, -0.010)" : "(0.000, 0.030, -0.010)", part.localPosition.ToString());
            mainscript.M.player.input.rmb = false;
            frames(200);
            // On release the part goes to 0.160 on z, not back to its start at -0.010.
            Assert.Equal(sights ? "(0.000, 0.030, 0.160)" : "(0.000, 0.030, -0.010)", part.localPosition.ToString());

            mainscript.M.player.inHandP = null;
            mainscript.M.player.input.rmb = true;
            frames(200);
            // With no gun in hand, holding the right button leaves the part where it was.
            Assert.Equal(sights ? "(0.000, 0.030, 0.160)" : "(0.000, 0.030, -0.010)", part.localPosition.ToString());
        }
    }

    [Fact]
    public void ShotHidesThePayloadAndTheOpenBoltEjectsOneCasing() {
        var frames = Load();
        GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
        // The gun is moved and turned off the origin so the ejected casing's world position check
        // means something.
        gun.transform.SetPositionAndRotation(new Vector3(10, 1, 5), Quaternion.Euler(0, 90, 0));
        weaponscript weapon = gun.GetComponent<weaponscript>();
        frames(1);
        GameObject payload = gun.transform.Find("SniperPrefab/Bullet/Payload").gameObject;
        GameObject casing = gun.transform.Find("SniperPrefab/Bullet/Casing").gameObject;
        // Ammo starts at 0, so neither the payload nor the casing shows.
        Assert.False(payload.activeSelf || casing.activeSelf);

        weapon.ammo = 2;
        frames(1);
        Assert.True(payload.activeSelf && casing.activeSelf);
        // Marking a shot one frame ahead with one round left hides the payload but keeps the spent
        // casing in the chamber.
        weapon.ActuallyShotTime = Time.time + 1 / 60f;
        weapon.ammo = 1;
        frames(1);
        Assert.False(payload.activeSelf);
        Assert.True(casing.activeSelf);
        weapon.FRValue = 0.5f;
        frames(1);
        // A half open bolt ejects nothing.
        Assert.DoesNotContain(Engine.Roots, g => g.name == "EjectedCasing");

        weapon.FRValue = 1;
        frames(3);
        Assert.False(casing.activeSelf);
        // A fully open bolt ejects exactly one casing at the chamber casing's position, 0.1 in
        // mass, and it does not collide with the gun's capsule.
        GameObject ejected = Assert.Single(Engine.Roots, g => g.name == "EjectedCasing");
        Assert.Equal(casing.transform.position.ToString(), ejected.transform.position.ToString());
        Assert.Equal(0.1f, ejected.GetComponent<Rigidbody>().mass);
        Assert.True(Physics.GetIgnoreCollision(ejected.GetComponent<BoxCollider>(), gun.GetComponent<CapsuleCollider>()));
        weapon.ammo = 0;
        frames(1);
        Assert.False(payload.activeSelf || casing.activeSelf);
        // After one game minute of frames the ejected casing is gone.
        frames(60 * 60);
        Assert.DoesNotContain(Engine.Roots, g => g.name == "EjectedCasing");
    }

    [Fact]
    public void ClipHoldsUpToFiveRoundsAndShowsAsManyAsItHolds() {
        var frames = Load();
        // 12 rounds is over the five round limit and -3 is under zero, so both ends of the clamp
        // are tested.
        ammoscript[] clips = new[] { 12f, -3f }.Select(rounds => {
            ammoscript clip = Object.Instantiate(itemdatabase.d.gbbgunammo).GetComponent<ammoscript>();
            clip.ammo = rounds;
            return clip;
        }).ToArray();
        frames(1);
        // Lists the bullet models in child order as o for shown and . for hidden.
        Func<ammoscript, string> shown = clip => string.Concat(clip.transform.Find("SniperClipPrefab/Bullets").Cast<Transform>().Select(r => r.gameObject.activeSelf ? "o" : "."));

        Assert.Equal(new[] { 5, 0 }, clips.Select(c => c.GetIntAmmo()));
        Assert.Equal(new[] { "ooooo", "....." }, clips.Select(shown));
        Assert.Equal(new[] { 1, 5, 5 }, new[] { clips[0].ammoRmin, clips[0].ammoRmax, clips[0].max });
        Assert.False(clips[0].transform.Find("ujtolteny").gameObject.activeSelf);
        Assert.Equal("metals", clips[0].transform.Find("SniperClipPrefab/Clip").GetComponent<MeshRenderer>().material.name);
        Assert.Same(Sniper.Sniper.SniperRifleScript.BulletMat, clips[0].transform.Find("SniperClipPrefab/Bullets").GetChild(4).GetComponent<MeshRenderer>().material);
        clips[0].SetIntAmmo(3);
        frames(1);
        // Three rounds show as the first three of five bullets.
        Assert.Equal("ooo..", shown(clips[0]));
    }

    [Fact]
    public void EmptyBundleLeavesSpawnedGunAndAmmoAsTheyAre() {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Assets", "Sniper"));
        // A zero-length bundle file at the expected path.
        File.WriteAllText(Path.Combine(folder, "Assets", "Sniper", "sniper"), "");
        var frames = Load(folder: folder);
        GameObject gun = Object.Instantiate(itemdatabase.d.gbbgun);
        gun.GetComponent<weaponscript>().FRValue = 0.5f;
        ammoscript clip = Object.Instantiate(itemdatabase.d.gbbgunammo).GetComponent<ammoscript>();
        clip.ammo = 12;
        frames(2);

        Assert.Null(gun.transform.Find("SniperPrefab"));
        // LHPosR stays at its original place, since the rifle was never built.
        Assert.NotNull(gun.transform.Find("Tus/Rot01P/Rot01/Rot2P/Rot02/LHPosR"));
        Assert.All(gun.transform.Find("Tus").GetComponentsInChildren<MeshRenderer>(), r => Assert.True(r.enabled));
        Assert.True(gun.transform.Find("Tus/Barrel/BBAmmo").gameObject.activeSelf);
        Assert.NotEmpty(gun.GetComponent<weaponscript>().bbgun.bullet);
        // The clip keeps 12 rounds, so with no bundle the five round limit is not applied.
        Assert.Equal(12, clip.GetIntAmmo());
        Assert.Null(clip.transform.Find("SniperClipPrefab"));
    }
}
