/*
 * Stand-in for the game's own classes (global namespace), which can't be had here: the types and
 * members that the Sniper mod uses, with public fields for what the game sets, and Game.Build,
 * which builds the item database's gun, ammo, revolver and binoculars and the main script anew.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Game.Build clears the engine, then replaces the static ammo tables, mainscript.M and
/// itemdatabase.d, so none of them can be read before it runs. It builds each item's children with
/// AssetBundle.Node from slash-separated paths. Only "plastic", "metals" and "wood" get a condition
/// material, so Refresh on a part of any other kind finds null and throws. The lens's renderer list
/// is copied into its invisiblescript.
/// </summary>
public class itemdatabase {
    public static itemdatabase d;
    public GameObject gbbgun, gbbgunammo, gmagnum, gbinoculars;
}

public class mainscript {
    public static mainscript M;
    public static float[] ammoMass, ammoVelocity;
    public playerscript player = new playerscript();
    public List<conditionmaterial> conditionmaterials = new List<conditionmaterial>();

    public class conditionmaterial {
        public string tipus;
        public Material New;
    }
}

public class playerscript {
    public inputscript input = new inputscript();
    public pickupable inHandP;
}

public class inputscript {
    public bool rmb, zoom;
}

public class weaponscript : MonoBehaviour {
    public AudioClip OneShotClip, FalseShotClip;
    public bbgunscript bbgun;
    public float FRValue, ActuallyShotTime;
    public int ammo;

    public bool HasAmmo() {
        return ammo > 0;
    }
}

public class bbgunscript : MonoBehaviour {
    public GameObject[] bullet;
}

public class tosaveitemscript : MonoBehaviour {
    public bool removeFromMemory;
    public int idInSave;
}

public class partconditionscript : MonoBehaviour {
    public string tipus;
    public List<Renderer> renderers = new List<Renderer>();

    /// <summary>Gives each renderer the condition material of this part's kind.</summary>
    public void Refresh() {
        Material m = mainscript.M.conditionmaterials.Find(c => c.tipus == tipus).New;
        renderers.ForEach(r => r.material = m);
    }
}

public class pickupable : MonoBehaviour { }

public class massScript : MonoBehaviour { }

public class usablescript : MonoBehaviour {
    public List<turnButton> turnButtons;
    public bool turnable, turned;
    public ls.w turnText;
    public UnityEvent turnedEvent;

    public class turnButton { }
}

public class ls {
    public enum w { }
}

public class invisiblescript : MonoBehaviour {
    public List<Renderer> R = new List<Renderer>();
}

public class tavcsoscript : MonoBehaviour {
    public invisiblescript makeInvisible;
    public RenderTexture rt, defRt;
    public Camera CamR;
    public Material M, defM;
    public List<Renderer> R = new List<Renderer>();

    public void Start() {
        rt = new RenderTexture(defRt.width, defRt.height, defRt.depth);
        CamR.targetTexture = rt;
    }
}

public class ammoscript : MonoBehaviour {
    public int ammoRmin, ammoRmax, max;
    public float ammo;

    public float GetAmmo() {
        return ammo;
    }

    public int GetIntAmmo() {
        return (int)ammo;
    }

    public void SetIntAmmo(int value) {
        ammo = value;
    }
}

public static class Game {
    /// <summary>Builds the game anew: an empty scene at time 0, mainscript.M and the database.</summary>
    public static void Build() {
        Engine.Clear();
        mainscript.ammoMass = new float[] { 0.0005f, 0.01f, 0.02f };
        mainscript.ammoVelocity = new float[] { 150f, 350f, 420f };
        mainscript.M = new mainscript();
        foreach (string tipus in new[] { "plastic", "metals", "wood" }) {
            mainscript.M.conditionmaterials.Add(new mainscript.conditionmaterial { tipus = tipus, New = new Material(tipus) });
        }
        itemdatabase.d = new itemdatabase();

        GameObject gun = itemdatabase.d.gbbgun = new GameObject("gbbgun");
        weaponscript weapon = gun.AddComponent<weaponscript>();
        weapon.bbgun = gun.AddComponent<bbgunscript>();
        gun.AddComponent<tosaveitemscript>();
        gun.AddComponent<partconditionscript>().tipus = "plastic";
        gun.AddComponent<pickupable>();
        gun.AddComponent<CapsuleCollider>();
        foreach (string path in new[] { "LEGPUSKA/Plane", "LEGPUSKA/Plane.004", "LHPosAmmo", "Rot01P/Rot01/Plane",
                "Rot01P/Rot01/Rot2P/Rot02/LEHUZO", "Rot01P/Rot01/Rot2P/Rot02/Collider", "Rot01P/Rot01/Rot2P/Rot02/LHPosR",
                "Barrel/CsuszoCucc/BARREL.001", "Barrel/BBAmmo", "S", "RHPos", "LHPos", "LHPosDef" }) {
            Part(gun, "Tus/" + path);
        }
        weapon.bbgun.bullet = new[] { gun.transform.Find("Tus/Barrel/BBAmmo").gameObject };
        Part(gun, "partconmetal").gameObject.AddComponent<partconditionscript>().tipus = "metals";
        Part(gun, "partconwood").gameObject.AddComponent<partconditionscript>().tipus = "wood";

        GameObject ammo = itemdatabase.d.gbbgunammo = new GameObject("gbbgunammo");
        ammo.AddComponent<ammoscript>();
        Part(ammo, "ujtolteny");

        GameObject magnum = itemdatabase.d.gmagnum = new GameObject("gmagnum");
        magnum.AddComponent<weaponscript>().OneShotClip = new AudioClip { name = "magnum shot" };
        Material round = Part(magnum, "GameObject/Tar/Cylinder/Cylinder/ammo357").GetComponent<MeshRenderer>().material;
        round.color = new Color(0.5f, 0.5f, 0.5f, 1);
        round.SetTexture("_DetailAlbedoMap", new Texture { name = "brass", width = 64, height = 64 });

        GameObject binoculars = itemdatabase.d.gbinoculars = new GameObject("gbinoculars");
        binoculars.AddComponent<tosaveitemscript>();
        binoculars.AddComponent<pickupable>();
        binoculars.AddComponent<Rigidbody>();
        binoculars.AddComponent<partconditionscript>().tipus = "plastic";
        binoculars.AddComponent<massScript>();
        tavcsoscript lens = binoculars.AddComponent<tavcsoscript>();
        lens.makeInvisible = binoculars.AddComponent<invisiblescript>();
        lens.CamR = binoculars.AddComponent<Camera>();
        lens.defRt = new RenderTexture(256, 256, 24);
        lens.defM = new Material("lens");
        foreach (string path in new[] { "collider", "binocular/Cylinder.000", "binocular/Cylinder.002", "binocular/Cylinder.003", "binocular/Cylinder.004", "PP" }) {
            Part(binoculars, path);
        }
        lens.R.Add(binoculars.transform.Find("binocular/Cylinder.000").GetComponent<MeshRenderer>());
        lens.makeInvisible.R.AddRange(lens.R);
    }

    private static Transform Part(GameObject item, string path) {
        return AssetBundle.Node(item.transform, path);
    }
}
