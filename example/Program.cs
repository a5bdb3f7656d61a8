/*
 * Runs the Sniper mod in the stand-in game, doing the mod loader's and the game's part:
 *   dotnet run --project example -- ID ROUNDS [sights]
 * ID is the gun's idInSave (1 keeps the scope, 2 loses it), ROUNDS the ammo item's rounds, and
 * "sights" also lists the iron sights mod that aiming down the scope looks for.
 */
using System;
using System.Linq;

using TLDLoader;
using UnityEngine;

int id = args.Length > 0 ? int.Parse(args[0]) : 1;
int rounds = args.Length > 1 ? int.Parse(args[1]) : 12;

// The loader: list the mods, then call their hooks in its order.
Game.Build();
var mod = new Sniper.Sniper();
ModLoader.LoadedMods.Add(mod);
if (args.Length > 2 && args[2] == "sights") {
    ModLoader.LoadedMods.Add(new IronSights());
}
ModLoader.LoadedMods.Where(m => m.LoadInMenu).ToList().ForEach(m => m.OnMenuLoad());
ModLoader.LoadedMods.Where(m => m.LoadInDB).ToList().ForEach(m => m.dbLoad());
Console.WriteLine($"mod {mod.Name} by {mod.Author}, version {mod.Version}; loaded: {string.Join(", ", ModLoader.LoadedMods.Select(m => m.ID))}");
Console.WriteLine($"database gun: {string.Join(", ", itemdatabase.d.gbbgun.GetComponents<Component>().Select(c => c.GetType().Name))}; ammo: {string.Join(", ", itemdatabase.d.gbbgunammo.GetComponents<Component>().Select(c => c.GetType().Name))}");
// A first frame in the menu, where the mods' Update finds the iron sights mod before a gun starts.
Run(1);

// The game: a gun away from the origin and turned, in the player's hand, and an ammo item.
GameObject gun = UnityEngine.Object.Instantiate(itemdatabase.d.gbbgun);
gun.transform.SetPositionAndRotation(new Vector3(10, 1, 5), Quaternion.Euler(0, 90, 0));
gun.GetComponent<tosaveitemscript>().idInSave = id;
mainscript.M.player.inHandP = gun.GetComponent<pickupable>();
GameObject ammo = UnityEngine.Object.Instantiate(itemdatabase.d.gbbgunammo);
ammoscript clip = ammo.GetComponent<ammoscript>();
clip.ammo = rounds;
weaponscript weapon = gun.GetComponent<weaponscript>();
Run(3);

Transform rifle = gun.transform.Find("SniperPrefab");
if (rifle == null) {
    Console.WriteLine("no rifle model grafted: the bundle holds no prefabs");
    return;
}
Transform lens = rifle.Find("ScopeRoot/RearLensAttach/AttachedBinocs");
tavcsoscript scope = lens.GetComponent<tavcsoscript>();
Transform cap = rifle.Find("ScopeRoot/ScopeCap");
Transform moved = gun.transform.Find("Tus/LHPosAmmo");
Console.WriteLine($"id {id}: {rifle.name} grafted on the gun, {ammo.transform.GetChild(1).name} on the ammo; scope {(rifle.Find("ScopeRoot").gameObject.activeSelf ? "kept" : "removed")}");
Console.WriteLine($"ammo tables [0]: mass {mainscript.ammoMass[0]}, velocity {mainscript.ammoVelocity[0]}; shot sound {weapon.OneShotClip.name}");
foreach (partconditionscript part in gun.transform.GetComponentsInChildren<partconditionscript>()) {
    Console.WriteLine($"condition {part.tipus} renders: {string.Join(", ", part.renderers.Select(r => r.name))}");
}
Console.WriteLine($"binocular lens under {lens.parent.name} at {lens.position}; pickupable {lens.GetComponent<pickupable>() != null}, rigidbody {lens.GetComponent<Rigidbody>() != null}");
Scope("start");

weapon.ammo = 1;
Run(2);
Shown("loaded");
weapon.ActuallyShotTime = Time.time + 1 / 60f;
weapon.ammo = 0;
Run(1);
Shown("fired");
weapon.FRValue = 0.5f;
Run(2);
Shown("bolt half open");
weapon.FRValue = 1;
Run(2);
Shown("bolt fully open");
weapon.FRValue = 0;
Run(2);

if (cap.gameObject.activeInHierarchy) {
    usablescript cover = cap.GetComponent<usablescript>();
    for (int turn = 0; turn < 2; ++turn) {
        cover.turned = true;
        cover.turnedEvent.Invoke();
        Run(2);
        Scope(turn == 0 ? "cap turned off" : "cap turned on");
    }
}

mainscript.M.player.input.rmb = true;
Run(60);
Console.WriteLine($"aiming: LHPosAmmo at {moved.localPosition}");
mainscript.M.player.input.rmb = false;
Run(60);
Console.WriteLine($"not aiming: LHPosAmmo at {moved.localPosition}");

Console.WriteLine($"clip: ammo {clip.GetIntAmmo()}, rounds {clip.ammoRmin} to {clip.ammoRmax}, max {clip.max}, rounds shown {Rounds()}");
clip.ammo = 3;
Run(1);
Console.WriteLine($"clip of 3: rounds shown {Rounds()}");
Engine.Frame(61);
Console.WriteLine($"after 61 s: {Casings().Count()} ejected casings");

void Run(int frames) {
    for (int i = 0; i < frames; ++i) {
        Engine.Frame(1 / 60f);
        ModLoader.LoadedMods.ForEach(m => m.Update());
    }
}

void Scope(string step) {
    Console.WriteLine($"{step}: cap at {cap.localEulerAngles.z:F0} degrees about z; scope texture {scope.rt?.width ?? 0} x {scope.rt?.height ?? 0}, field of view {scope.CamR.fieldOfView}");
}

System.Collections.Generic.IEnumerable<GameObject> Casings() {
    return Engine.Roots.Where(g => g.name == "EjectedCasing");
}

void Shown(string step) {
    Console.WriteLine($"{step}: bolt at {rifle.Find("Bolt").localEulerAngles.x:F0} degrees about x; payload {rifle.Find("Bullet/Payload").gameObject.activeSelf}, casing {rifle.Find("Bullet/Casing").gameObject.activeSelf}; {Casings().Count()} ejected");
    foreach (GameObject casing in Casings()) {
        Console.WriteLine($"  ejected casing at {casing.transform.position}, velocity {casing.GetComponent<Rigidbody>().velocity}");
    }
}

string Rounds() {
    return string.Join("", ammo.transform.Find("SniperClipPrefab/Bullets").Cast<Transform>().Select(r => r.gameObject.activeSelf ? "o" : "."));
}

/// <summary>The other mod that aiming down the scope looks for; it does nothing itself.</summary>
class IronSights : Mod {
    public override string ID => "Example_Iron_Sights_Mod";
    public override string Name => "Iron sights";
    public override string Author => "example";
    public override string Version => "1";
}
