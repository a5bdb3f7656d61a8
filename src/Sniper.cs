/*
 * Turns the game's air gun and its ammo into a bolt-action rifle and a five-round clip by
 * attaching two components to the item database's gun and ammo objects. Models come from the
 * "sniper" asset bundle, which is loaded once in the menu into a static prefab array that both
 * components read in their own Start. SniperRifleScript rebuilds the gun in Start: it hides the
 * old meshes, moves hand and part anchors, grafts a binocular copy in as the scope lens, and wires
 * a flippable scope cap. Each Update then drives the bolt, trigger, cap, scope zoom offsets and
 * casing ejection from the weaponscript's state. The mod-level Update keeps checking for an
 * aim-down-sights mod, and only when it is found are the scoped offsets recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

using TLDLoader;

namespace Sniper {
    public class Sniper : Mod {
        public override string ID => "Sniper";
        public override string Name => "Sniper";
        public override string Author => "RifleSmith";
        public override string Version => "1";

        public override bool UseAssetsFolder => true;

        /// <summary>
        /// Filled by OnMenuLoad and shared by both components' Start. If it is still null or empty,
        /// both components leave their item unchanged.
        /// </summary>
        private static GameObject[] PrefabArray;

        /// <summary>
        /// Set by the mod-level Update and never cleared once true. SetOffsetsForTransform records
        /// nothing while this is false.
        /// </summary>
        private static bool HasAimdownSightsMod;

        public override void OnMenuLoad() {
            var bundle = LoadAssets.LoadBundle(this, "sniper");
            PrefabArray = bundle.LoadAllAssets<GameObject>();
            // Unload(false) frees the bundle but keeps the prefabs already loaded into PrefabArray
            // usable.
            bundle.Unload(false);
        }

        public override bool LoadInMenu => true;

        public override bool LoadInDB => true;

        public override void dbLoad() {
            // The components go onto the database's gun and ammo objects, and each one's Start
            // does its own setup.
            itemdatabase.d.gbbgun.AddComponent<SniperRifleScript>();
            itemdatabase.d.gbbgunammo.AddComponent<SniperAmmoScript>();
        }

        [DisallowMultipleComponent]
        public class SniperRifleScript : MonoBehaviour {

            private bool Started;
            private weaponscript RifleScript;

            /// <summary>
            /// A single material shared by the rifle's round and the clip's rounds; CreateBulletMat
            /// builds it on first use.
            /// </summary>
            public static Material BulletMat = null;

            public static void CreateBulletMat() {
                if (BulletMat == null) {
                    // Copies the .357 round's material so the changes below leave the revolver's
                    // own material untouched.
                    BulletMat = Instantiate(itemdatabase.d.gmagnum.transform.Find("GameObject/Tar/Cylinder/Cylinder/ammo357").GetComponent<MeshRenderer>().material);
                    BulletMat.mainTexture = BulletMat.GetTexture("_DetailAlbedoMap");
                    BulletMat.SetFloat("_Metallic", 0.9f);
                    BulletMat.SetFloat("_Glossiness", 0.6f);
                    // Adding 0.25 white raises every channel by 0.25, so a channel at 0.5 becomes
                    // 0.75.
                    BulletMat.color += Color.white * 0.25f;
                }
            }

            private Transform Bolt, Trigger, ScopeCap;

            private GameObject BulletPayload, BulletCasing;

            /// <summary>
            /// ShellLoadedPrevious lets Update react only when the loaded state changes.
            /// ShellNeedsEjecting carries a fired shot forward until the bolt is fully open.
            /// </summary>
            private bool ShellLoaded, ShellLoadedPrevious, ShellNeedsEjecting;

            //Scope stuff

            private static readonly Vector3 BasePosOffsetUnscoped = new Vector3(0, 0, 0.17f), BasePosOffsetScoped = new Vector3(0, -0.0966f, 0);

            /// <summary>
            /// Starts true and is flipped by the scope cap. Start sets it to false for rifles whose
            /// scope is hidden.
            /// </summary>
            private bool ScopeEnabled = true;

            /// <summary>
            /// ScopeActive is recomputed every frame from the input. ScopeInitialized makes the
            /// render texture setup in Update happen only once.
            /// </summary>
            private bool ScopeActive, ScopeInitialized;

            /// <summary>
            /// Maps each moved transform to its target local positions: Item1 when not aiming and
            /// Item2 when aiming through the scope.
            /// </summary>
            private Dictionary<Transform, Tuple<Vector3, Vector3>> ObjectTransformPositions = new Dictionary<Transform, Tuple<Vector3, Vector3>>();

            /// <summary>
            /// Both targets come from the transform's current local position, so callers must call
            /// this after moving it. For example, LHPosAmmo at (0, 0.03, -0.01) gets (0, 0.03,
            /// 0.16) unscoped and (0, -0.0666, -0.01) scoped. Dictionary.Add throws on a repeated
            /// transform; the empty catch swallows that and keeps the first entry.
            /// </summary>
            private void SetOffsetsForTransform(Transform t) {
                if (!Sniper.HasAimdownSightsMod) {
                    return;
                }
                try {
                    ObjectTransformPositions.Add(
                        t,
                        new Tuple<Vector3, Vector3>(
                            BasePosOffsetUnscoped + t.localPosition,
                            BasePosOffsetScoped + t.localPosition
                        )
                    );
                } catch { }
            }

            public void Start() {
                // These write index 0 of mainscript's shared ammo tables every time a rifle
                // starts, not per instance.
                mainscript.ammoMass[0] = 0.025f;
                mainscript.ammoVelocity[0] = 641.3f;

                // An object with no tosaveitemscript gets no rebuild, and Started stays false so
                // Update does nothing.
                if (Sniper.PrefabArray == null || Sniper.PrefabArray.Length == 0 || this.gameObject.GetComponent<tosaveitemscript>() == null) {
                    return;
                }
                GameObject prefab = Sniper.PrefabArray
                    .Where(g => g.name == "SniperPrefab")
                    .First();
                if (prefab == null) {
                    return;
                }

                RifleScript = base.gameObject.GetComponent<weaponscript>();
                RifleScript.OneShotClip = itemdatabase.d.gmagnum.GetComponent<weaponscript>()?.OneShotClip;
                RifleScript.FalseShotClip = null;

                // worldPositionStays is false, so the prefab keeps its authored local pose under
                // the gun.
                Transform prefabTransform = Instantiate(prefab, gameObject.transform, false).transform;
                SetOffsetsForTransform(prefabTransform);

                Transform gun = base.transform.Find("Tus");
                foreach (MeshRenderer r in gun.Find("LEGPUSKA").GetComponentsInChildren<MeshRenderer>()) {
                    r.enabled = false;
                }
                gun.Find("LHPosAmmo").localPosition = new Vector3(0, 0.03f, -0.01f);
                SetOffsetsForTransform(gun.Find("LHPosAmmo"));

                // Children 2 and 3 of "Tus" are addressed by index, so their order in the
                // hierarchy must stay fixed.
                gun.GetChild(2).localPosition = new Vector3(0f, -0.037f, -0.163f);
                gun.GetChild(2).localScale = new Vector3(1, 1, 1.04f);
                SetOffsetsForTransform(gun.GetChild(2));

                gun.GetChild(3).localPosition = new Vector3(0, 0.031f, 0.308f);
                gun.GetChild(3).localScale = new Vector3(1.858f, 1.28f, 1.858f);
                SetOffsetsForTransform(gun.GetChild(3));

                gun.Find("S").localPosition = new Vector3(0, 0.0309f, 0.7419f);
                SetOffsetsForTransform(gun.Find("S"));

                gun.Find("RHPos").localPosition = new Vector3(0.0154f, -0.0372f, -0.1684f);
                SetOffsetsForTransform(gun.Find("RHPos"));

                gun.Find("Barrel/CsuszoCucc/BARREL.001").gameObject.SetActive(false);
                // An empty bullet array gives the air gun's bbgun no round objects to show.
                RifleScript.bbgun.bullet = new GameObject[0];
                gun.Find("Barrel/BBAmmo").gameObject.SetActive(false);
                gun.Find("Rot01P/Rot01/Plane").gameObject.SetActive(false);
                gun.Find("Rot01P/Rot01/Rot2P/Rot02/LEHUZO").gameObject.SetActive(false);
                gun.Find("Rot01P/Rot01/Rot2P/Rot02/Collider").gameObject.SetActive(false);

                gun.Find("LHPos").localPosition = new Vector3(0, -0.029f, 0.168f);
                gun.Find("LHPosDef").localPosition = new Vector3(0, -0.029f, 0.168f);
                SetOffsetsForTransform(gun.Find("LHPos"));
                SetOffsetsForTransform(gun.Find("LHPosDef"));

                Bolt = prefabTransform.Find("Bolt");
                Trigger = prefabTransform.Find("TriggerRoot/Trigger");
                BulletPayload = prefabTransform.Find("Bullet/Payload").gameObject;
                BulletCasing = prefabTransform.Find("Bullet/Casing").gameObject;
                // Both parts of the chambered round stay hidden until Update sees the loaded state
                // change.
                BulletPayload.SetActive(false);
                BulletCasing.SetActive(false);

                CreateBulletMat();
                BulletPayload.GetComponent<MeshRenderer>().material = BulletMat;
                BulletCasing.GetComponent<MeshRenderer>().material = BulletMat;


                // Moving the left-hand bolt grip onto the bolt makes the hand follow the bolt's
                // rotation; Update also snaps it back each frame.
                gun.Find("Rot01P/Rot01/Rot2P/Rot02/LHPosR").SetParent(Bolt.Find("BoltHandPos"), false);


                partconditionscript plasticpart = base.transform.GetComponent<partconditionscript>();
                // The renderers are replaced with the new model's parts so condition and wear show
                // on the rifle, and Refresh is called after each assignment.
                plasticpart.renderers = new List<Renderer>() {
                    prefabTransform.Find("Barrel").GetComponent<MeshRenderer>(),
                    prefabTransform.Find("Sights").GetComponent<MeshRenderer>(),
                    prefabTransform.Find("TriggerRoot/Trigger").GetComponent<MeshRenderer>(),
                    prefabTransform.Find("Triggerguard").GetComponent<MeshRenderer>(),
                    prefabTransform.Find("ScopeRoot/ScopeHolder").GetComponent<MeshRenderer>()
                };
                plasticpart.Refresh();

                partconditionscript metalpart = base.transform.Find("partconmetal").GetComponent<partconditionscript>();
                metalpart.renderers = new List<Renderer>() {
                    prefabTransform.Find("Bolt").GetComponent<MeshRenderer>(),
                    prefabTransform.Find("ScopeRoot/Scope").GetComponent<MeshRenderer>(),
                    prefabTransform.Find("ScopeRoot/ScopeCap").GetComponent<MeshRenderer>()
                };
                metalpart.Refresh();

                partconditionscript woodpart = base.transform.Find("partconwood").GetComponent<partconditionscript>();
                woodpart.renderers = new List<Renderer>() {
                    prefabTransform.Find("Stock").GetComponent<MeshRenderer>()
                };
                woodpart.Refresh();

                GameObject binoculars = Instantiate(itemdatabase.d.gbinoculars);
                binoculars.name = "AttachedBinocs";


                Transform b = binoculars.transform;
                // The binocular copy is only a lens, so pickup, physics, condition and mass
                // components are stripped and it is marked removeFromMemory.
                b.gameObject.GetComponent<tosaveitemscript>().removeFromMemory = true;
                Destroy(b.gameObject.GetComponent<pickupable>());
                Destroy(b.gameObject.GetComponent<Rigidbody>());
                Destroy(b.gameObject.GetComponent<partconditionscript>());
                Destroy(b.gameObject.GetComponent<massScript>());

                b.Find("collider").gameObject.SetActive(false);
                // With worldPositionStays false and the pose reset to identity, the lens sits
                // exactly on RearLensAttach.
                b.SetParent(prefabTransform.Find("ScopeRoot/RearLensAttach"), false);
                b.localPosition = Vector3.zero;
                b.localEulerAngles = Vector3.zero;
                b.localScale = Vector3.one;

                // The binocular's lens gets the rear lens mesh, and the prefab's own rear lens is
                // hidden so only one is drawn.
                b.Find("binocular/Cylinder.000").gameObject.GetComponent<MeshFilter>().mesh = prefabTransform.Find("ScopeRoot/RearLens_Mesh").GetComponent<MeshFilter>().mesh;
                prefabTransform.Find("ScopeRoot/RearLens_Mesh").gameObject.SetActive(false);

                // The front lens takes the binocular's lens material before that binocular part is
                // hidden.
                prefabTransform.Find("ScopeRoot/FrontLens_Mesh").gameObject.GetComponent<MeshRenderer>().material = b.Find("binocular/Cylinder.002").gameObject.GetComponent<MeshRenderer>().material;

                b.Find("binocular/Cylinder.002").gameObject.SetActive(false);
                b.Find("binocular/Cylinder.003").gameObject.SetActive(false);
                b.Find("binocular/Cylinder.004").gameObject.SetActive(false);
                b.Find("PP").gameObject.SetActive(false);

                ScopeCap = prefabTransform.Find("ScopeRoot/ScopeCap");
                usablescript cover = ScopeCap.gameObject.AddComponent<usablescript>();
                // The cap gets a single default turn button.
                cover.turnButtons = new List<usablescript.turnButton>() { new usablescript.turnButton(){
                } };
                cover.turnable = true;
                cover.turnText = (ls.w)125;
                cover.turnedEvent = new UnityEngine.Events.UnityEvent();
                // Each turn flips ScopeEnabled. Resetting turned leaves the cap's usable state
                // unchanged, while its visible angle comes from ScopeEnabled in Update.
                cover.turnedEvent.AddListener(() => {
                    ScopeEnabled = !ScopeEnabled;
                    cover.turned = false;
                });

                // Seeding with idInSave gives the same rifle the same result on every load.
                // Next(0, 100) returns 0 to 99, so values 41 to 99 (59 of 100) hide the scope and
                // 0 to 40 keep it.
                if (new System.Random(this.gameObject.GetComponent<tosaveitemscript>().idInSave).Next(0, 100) > 40) {
                    prefabTransform.Find("ScopeRoot").gameObject.SetActive(false);
                    ScopeEnabled = false;
                }

                // Set last, so Update runs only after a rebuild that finished.
                Started = true;
            }

            public void Update() {

                if (!Started || RifleScript == null) {
                    return;
                }

                // Setup waits until the scope is enabled. ScopeInitialized is set only inside the
                // rt check, so the setup is retried each frame until the scope has a render
                // texture.
                if (ScopeEnabled && !ScopeInitialized) {
                    //initialize scope
                    tavcsoscript forwardsKindaScope = base.gameObject.GetComponentInChildren<tavcsoscript>();
                    forwardsKindaScope.makeInvisible.R = new List<Renderer>();
                    if (forwardsKindaScope.rt != null) {
                        forwardsKindaScope.rt.Release();
                        forwardsKindaScope.CamR.fieldOfView *= 1.25f;
                        // The texture is eight times the default size on each side, so a 256 by
                        // 256 default becomes 2048 by 2048. The old texture is released first, and
                        // the field of view is widened by 1.25.
                        forwardsKindaScope.rt = new RenderTexture(forwardsKindaScope.defRt.width * 8, forwardsKindaScope.defRt.height * 8, forwardsKindaScope.defRt.depth);
                        forwardsKindaScope.CamR.targetTexture = forwardsKindaScope.rt;
                        forwardsKindaScope.M = new Material(forwardsKindaScope.defM) { mainTexture = forwardsKindaScope.rt };
                        forwardsKindaScope.rt.Create();
                        // The new texture is set as both the main texture and the emission map,
                        // and is pushed to every lens renderer in R.
                        forwardsKindaScope.M.SetTexture("_EmissionMap", forwardsKindaScope.rt);
                        foreach (var r in forwardsKindaScope.R) {
                            r.material = forwardsKindaScope.M;
                        }
                        ScopeInitialized = true;
                    }
                }

                // The zoom offsets apply only while the scope is enabled and the player holds the
                // right mouse button or zoom.
                ScopeActive = (ScopeEnabled && (mainscript.M.player.input.rmb || mainscript.M.player.input.zoom));
                if (Bolt != null) {
                    // FRValue scales the bolt's turn: 0 gives 0 degrees, 0.5 gives 45 and 1 gives
                    // 90.
                    Bolt.localEulerAngles = Vector3.right * 90f * RifleScript.FRValue;
                    Bolt.Find("BoltHandPos/LHPosR").localPosition = Vector3.zero;
                    Bolt.Find("BoltHandPos/LHPosR").position = Bolt.Find("BoltHandPos").position;
                }
                if (Trigger != null) {
                    // The hidden original trigger still animates, and the new trigger copies its
                    // rotation.
                    Trigger.localRotation = base.transform.Find("Tus/LEGPUSKA/Plane.004").localRotation;
                }
                if (ScopeCap != null) {
                    // A cap turned -195 degrees about z shows the scope as open, and zero shows it
                    // as closed.
                    ScopeCap.localEulerAngles = ScopeEnabled ? Vector3.forward * -195f : Vector3.zero;
                }

                // The offsets move only while this rifle is the item in hand. A lerp factor of
                // deltaTime times 10 closes about a sixth of the gap per frame at 60 frames per
                // second.
                if (base.gameObject.GetComponentInChildren<pickupable>() == mainscript.M.player.inHandP) {
                    foreach (var v in ObjectTransformPositions) {
                        v.Key.localPosition = Vector3.Lerp(v.Key.localPosition, ScopeActive ? v.Value.Item2 : v.Value.Item1, Time.deltaTime * 10.0f);
                    }
                }

                if (BulletPayload != null && BulletCasing != null) {
                    ShellLoaded = RifleScript.HasAmmo();
                    // When HasAmmo changes, the payload and the casing are shown only if a round
                    // is now loaded.
                    if (ShellLoaded != ShellLoadedPrevious) {
                        BulletPayload.SetActive(ShellLoaded);
                        BulletCasing.SetActive(ShellLoaded);
                        ShellLoadedPrevious = ShellLoaded;
                    }
                    //fire shell ejection
                    if (Mathf.Approximately(RifleScript.ActuallyShotTime, Time.time)) {
                        BulletPayload.SetActive(false);
                        ShellNeedsEjecting = true;
                    }
                    // The casing ejects only once the bolt has turned fully open, with FRValue at
                    // 1.
                    if (ShellNeedsEjecting && Mathf.Approximately(RifleScript.FRValue, 1.0f)) {
                        BulletCasing.SetActive(false);
                        // With no parent, the copy is created at the world root, away from the
                        // rifle's hierarchy.
                        GameObject ejectedCasing = Instantiate(
                            BulletCasing,  // original
                            null,       // parent
                            true        // instantiateInWorldSpace
                        );
                        ejectedCasing.name = "EjectedCasing";
                        ejectedCasing.SetActive(true);
                        // The casing ignores the rifle's capsule collider, so its first frame does
                        // not push the rifle.
                        Physics.IgnoreCollision(
                            ejectedCasing.AddComponent<BoxCollider>(),
                            base.gameObject.GetComponentInChildren<CapsuleCollider>()
                        );
                        Rigidbody casingBody = ejectedCasing.AddComponent<Rigidbody>();
                        casingBody.mass = 0.1f;
                        casingBody.angularDrag = 0;
                        casingBody.useGravity = true;
                        casingBody.isKinematic = false;
                        casingBody.detectCollisions = true;
                        casingBody.interpolation = RigidbodyInterpolation.None;
                        casingBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                        ejectedCasing.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                        //casing will end up in the world namespace after instantiation
                        ejectedCasing.transform.SetPositionAndRotation(BulletCasing.transform.position, BulletCasing.transform.rotation);
                        ejectedCasing.transform.localScale = Vector3.one * 2.0f;
                        // VelocityChange ignores mass, so the casing gets 0.08 backward and 0.15
                        // upward in its own frame, plus a roll about its z axis.
                        casingBody.AddRelativeForce(Vector3.back * 0.08f + Vector3.up * 0.15f, ForceMode.VelocityChange);
                        casingBody.AddRelativeTorque(Vector3.forward * 0.5f);
                        // Ejected casings remove themselves after 60 seconds, so repeated firing
                        // does not pile up objects.
                        Destroy(ejectedCasing, 60f);
                        // Cleared so each shot ejects exactly one casing.
                        ShellNeedsEjecting = false;
                    }
                }
            }
        }

        [DisallowMultipleComponent]
        public class SniperAmmoScript : MonoBehaviour {

            /// <summary>
            /// Each child of Bullets is one visible round, and Update shows as many as the clip
            /// holds.
            /// </summary>
            Transform Bullets;

            public void Start() {
                // Unlike the rifle, this setup does not require a tosaveitemscript.
                if (Sniper.PrefabArray == null || Sniper.PrefabArray.Length == 0) {
                    return;
                }
                GameObject prefab = Sniper.PrefabArray
                    .Where(g => g.name == "SniperClipPrefab")
                    .First();
                if (prefab == null) {
                    return;
                }

                // The original ammo mesh is hidden and the clip model replaces it.
                base.transform.Find("ujtolteny").gameObject.SetActive(false);
                Transform prefabTransform = Instantiate(prefab, gameObject.transform, false).transform;

                ammoscript ammo = base.gameObject.GetComponent<ammoscript>();
                ammo.ammoRmin = 1;
                ammo.ammoRmax = 5;
                ammo.max = 5;
                // Existing ammo is clamped to the new limit, so 12 becomes 5 and a negative count
                // becomes 0.
                ammo.SetIntAmmo((int)Mathf.Clamp(ammo.GetAmmo(), 0, 5));

                // The clip uses the "metals" condition material from mainscript.
                prefabTransform.Find("Clip").gameObject.GetComponent<MeshRenderer>().material = mainscript.M.conditionmaterials.Find((mainscript.conditionmaterial m) => m.tipus == "metals").New;

                Bullets = prefabTransform.Find("Bullets");
                SniperRifleScript.CreateBulletMat();
                foreach (MeshRenderer ren in Bullets.GetComponentsInChildren<MeshRenderer>()) {
                    ren.material = SniperRifleScript.BulletMat;
                }
            }

            public void Update() {
                if (Bullets == null) {
                    return;
                }
                for (int i = 0; i < Bullets.childCount; ++i) {
                    // Child i is shown only when i is less than the ammo count, so three rounds
                    // show children 0 to 2.
                    Bullets.GetChild(i).gameObject.SetActive(i < gameObject.GetComponent<ammoscript>().GetIntAmmo());
                }
            }

        }

        /// <summary>
        /// Checks every frame until the iron sights mod with this ID is found among the loaded
        /// mods. After that, the flag stays true and the check stops.
        /// </summary>
        public override void Update() {
            if(!HasAimdownSightsMod) {
                HasAimdownSightsMod = ModLoader.LoadedMods.Find((mod) => mod.ID == "Example_Iron_Sights_Mod") != null;
            }
        }
    }
}
