// The host's small world, built with the engine stand-in: the loader's folders, a level scene, ground, a wall
// with a ledge, the local player's character with its camera and pinger, a campfire, the game's singletons (the run
// set up from the quicksave when there is one) and a few items lying near the player (made from prefabs that the item
// database and the prefab lookup know), the game's hand model (a blank placeholder), the hazards the game calls (a
// jellyfish, a tumbleweed, a tornado, a scout cannon, a charge) and the peak's end cutscene.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace PeakCompanion.Example
{
    internal static class HostWorld
    {
        // The stand-in world's layers (see HelperFunctions.GetMask): 0 default ground, 6 terrain, 9 characters.
        private const int TerrainLayer = 6;
        private const int CharacterLayer = 9;

        public const string LevelScene = "Level_1";

        public static string Root { get; private set; }

        public static Character LocalCharacter { get; private set; }

        // The loader's folders under the system temp folder: BepInEx/plugins/PeakCompanion/{assets,models},
        // BepInEx/config, and the game's persistent data folder.
        public static void LayOutFolders(string root)
        {
            Root = root;
            string bepInEx = Path.Combine(root, "BepInEx");
            Paths.GameRootPath = root;
            Paths.BepInExRootPath = bepInEx;
            Paths.PluginPath = Path.Combine(bepInEx, "plugins");
            Paths.ConfigPath = Path.Combine(bepInEx, "config");
            string pluginDir = Path.Combine(Paths.PluginPath, "PeakCompanion");
            Directory.CreateDirectory(Path.Combine(pluginDir, "assets"));
            Directory.CreateDirectory(Path.Combine(pluginDir, "models"));
            WriteSampleArt(pluginDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            string persistent = Path.Combine(root, "PersistentData");
            Directory.CreateDirectory(persistent);
            Application.SetPersistentDataPath(persistent);
            Screen.HostSetSize(1920, 1080);
        }

        // The art a user puts in the plug-in's folder, made here when missing: a blank PNG per expression (a
        // flat colour and width of its own) for the billboard mode, and the plug-in's embedded placeholder
        // model as models/companion.glb for the glb mode.
        private static readonly string[] SampleExpressions = { "neutral", "happy", "excited", "surprised", "thinking", "worried", "angry" };

        private static void WriteSampleArt(string pluginDir)
        {
            for (int i = 0; i < SampleExpressions.Length; i++)
            {
                string path = Path.Combine(pluginDir, "assets", SampleExpressions[i] + ".png");
                if (File.Exists(path)) continue;
                var tex = new Texture2D(32 + 4 * i, 64, TextureFormat.RGBA32, false);
                var pixels = new Color32[tex.width * tex.height];
                var colour = new Color32((byte)(120 + 20 * i), 200, (byte)(250 - 20 * i), 255);
                for (int p = 0; p < pixels.Length; p++) pixels[p] = colour;
                tex.SetPixels32(pixels);
                tex.Apply();
                File.WriteAllBytes(path, tex.EncodeToPNG());
            }

            string glb = Path.Combine(pluginDir, "models", "companion.glb");
            if (!File.Exists(glb))
            {
                using (Stream model = typeof(PeakCompanion.Plugin).Assembly.GetManifestResourceStream("PeakCompanion.default_fish.glb"))
                using (FileStream file = File.Create(glb))
                {
                    model.CopyTo(file);
                }
            }
        }

        // The game in a run: the level scene is loaded and the local client is in a room.
        public static void Build(string localName)
        {
            SceneManager.HostLoadScene(LevelScene);
            PhotonNetwork.HostJoinRoom(localName);

            BuildTerrain();

            Campfire campfire = BuildCampfire(new Vector3(-3f, 0f, 2f));
            BuildSingletons(campfire);

            LocalCharacter = BuildCharacter(localName, new Vector3(0f, 0f, 0f), PhotonNetwork.LocalPlayer);
            Character.localCharacter = LocalCharacter;
            LocalCharacter.gameObject.AddComponent<PointPinger>();
            BuildCamera();

            BuildHazards();
            BuildItems(LocalCharacter.transform.position);
            BuildEndCutscene(new Vector3(0f, 0f, -30f));
        }

        // Hazards the game calls: a jellyfish, a tornado and a cannon with their views, a tumbleweed at rest
        // (made before the items: the first rigidbody), and a charge within blast reach of the player.
        private static void BuildHazards()
        {
            var jelly = new GameObject("SlipperyJellyfish");
            jelly.transform.position = new Vector3(6f, 0f, -4f);
            jelly.AddComponent<PhotonView>();
            jelly.AddComponent<SlipperyJellyfish>();
            var tornado = new GameObject("Tornado");
            tornado.transform.position = new Vector3(12f, 0f, -8f);
            tornado.AddComponent<Tornado>();
            var cannon = new GameObject("ScoutCannon");
            cannon.transform.position = new Vector3(-6f, 0f, -4f);
            cannon.AddComponent<PhotonView>();
            cannon.AddComponent<ScoutCannon>();
            var weed = new GameObject("TumbleWeed");
            weed.transform.position = new Vector3(0f, 0.4f, -5f);
            weed.AddComponent<SphereCollider>().radius = 0.4f;
            weed.AddComponent<Rigidbody>();
            weed.AddComponent<TumbleWeed>();
            var charge = new GameObject("Dynamite");
            charge.transform.position = new Vector3(3f, 0f, -2f);
            charge.AddComponent<AOE>();
        }

        // The peak's end cutscene: its boarding and final stages (inactive until played), each with
        // one scout stand-in that the players' looks go onto.
        private static void BuildEndCutscene(Vector3 at)
        {
            var root = new GameObject("PeakHandler");
            root.transform.position = at;
            GameObject boarding = CutsceneStage(root.transform, "EndCutscene", new Vector3(0f, 5f, 0f), out CustomizationRefs seat);
            GameObject final = CutsceneStage(root.transform, "EndCutsceneFinal", new Vector3(0f, 5f, -20f), out CustomizationRefs finalSeat);
            PeakHandler handler = root.AddComponent<PeakHandler>();
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            typeof(PeakHandler).GetField("endCutscene", Private).SetValue(handler, boarding);
            typeof(PeakHandler).GetField("endCutsceneFinal", Private).SetValue(handler, final);
            typeof(PeakHandler).GetField("cutsceneScoutRefs", Private).SetValue(handler, new[] { seat });
            typeof(PeakHandler).GetField("finalCutsceneScoutRefs", Private).SetValue(handler, new[] { finalSeat });
        }

        private static GameObject CutsceneStage(Transform parent, string name, Vector3 localPosition, out CustomizationRefs scout)
        {
            var stage = new GameObject(name);
            stage.transform.SetParent(parent, false);
            stage.transform.localPosition = localPosition;
            var scoutGo = new GameObject(name + "Scout");
            scoutGo.transform.SetParent(stage.transform, false);
            scoutGo.SetActive(false);
            scout = scoutGo.AddComponent<CustomizationRefs>();
            stage.SetActive(false);
            return stage;
        }

        private static void BuildTerrain()
        {
            // Ground: its top at y = 0, up to the wall's foot and on behind the cliff.
            Box("Ground", new Vector3(0f, -0.5f, -46f), new Vector3(200f, 1f, 108f), 0);
            Box("GroundBeyond", new Vector3(0f, -0.5f, 58f), new Vector3(200f, 1f, 84f), 0);
            // A wall 6 m high whose top is a 2 m deep ledge in front of a taller cliff.
            Box("Wall", new Vector3(0f, 3f, 9f), new Vector3(10f, 6f, 2f), TerrainLayer);
            Box("Cliff", new Vector3(0f, 6f, 13f), new Vector3(10f, 12f, 6f), TerrainLayer);
        }

        private static GameObject Box(string name, Vector3 center, Vector3 size, int layer)
        {
            var go = new GameObject(name);
            go.layer = layer;
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        private static Campfire BuildCampfire(Vector3 position)
        {
            var go = new GameObject("Campfire");
            go.transform.position = position;
            go.AddComponent<PhotonView>();
            var collider = go.AddComponent<CapsuleCollider>();
            collider.radius = 0.6f;
            collider.height = 0.6f;
            collider.center = new Vector3(0f, 0.3f, 0f);
            return go.AddComponent<Campfire>();
        }

        private static void BuildSingletons(Campfire campfire)
        {
            var game = new GameObject("GameManagers");
            game.AddComponent<RunManager>();
            // The run is set up as the game does: from the quicksave when there is one (it resumes that run).
            game.AddComponent<Peak.Quicksave>().FinalizeRunSetup();
            MapHandler map = game.AddComponent<MapHandler>();
            map.segments = new[] { new MapSegment { biome = Biome.BiomeType.Shore, segmentCampfire = campfire } };
            map.currentSegment = 0;

            // The HUD pieces the plug-in reads or clones.
            var hud = new GameObject("GUIManager", typeof(RectTransform));
            GUIManager gui = hud.AddComponent<GUIManager>();
            gui.hudCanvas = hud.AddComponent<Canvas>();
            gui.hudCanvasGroup = hud.AddComponent<CanvasGroup>();
            var letterbox = new GameObject("Letterbox", typeof(RectTransform));
            letterbox.transform.SetParent(hud.transform, false);
            gui.letterboxCanvas = letterbox.AddComponent<Canvas>();
            var throwGo = new GameObject("Throw", typeof(RectTransform));
            throwGo.transform.SetParent(hud.transform, false);
            throwGo.SetActive(false);
            gui.throwGO = throwGo;
            var throwBar = new GameObject("ThrowBar", typeof(RectTransform));
            throwBar.transform.SetParent(throwGo.transform, false);
            gui.throwBar = throwBar.AddComponent<Image>();
            gui.heroDayText = HudText(hud.transform, "HeroDay");
            gui.interactNameText = HudText(hud.transform, "InteractName");
            gui.interactPromptText = HudText(hud.transform, "InteractPrompt");
            gui.backpackWheel = BuildBackpackWheel(hud.transform);
            var fogRises = new GameObject("FogRises", typeof(RectTransform));
            fogRises.transform.SetParent(hud.transform, false);
            fogRises.SetActive(false);
            HudText(fogRises.transform, "Text");
            gui.fogRises = fogRises;
            GUIManager.instance = gui;
        }

        // The game's backpack wheel: slices with a button and an icon, the chosen item's name and the held item.
        private static BackpackWheel BuildBackpackWheel(Transform hud)
        {
            var go = new GameObject("BackpackWheel", typeof(RectTransform));
            go.transform.SetParent(hud, false);
            go.SetActive(false);
            BackpackWheel wheel = go.AddComponent<BackpackWheel>();
            var slices = new List<BackpackWheelSlice>();
            for (int i = 0; i < 3; i++)
            {
                var sliceGo = new GameObject("Slice" + i, typeof(RectTransform));
                sliceGo.transform.SetParent(go.transform, false);
                BackpackWheelSlice slice = sliceGo.AddComponent<BackpackWheelSlice>();
                slice.button = sliceGo.AddComponent<Button>();
                var icon = new GameObject("Icon", typeof(RectTransform));
                icon.transform.SetParent(sliceGo.transform, false);
                slice.image = icon.AddComponent<RawImage>();
                slices.Add(slice);
            }
            wheel.slices = slices.ToArray();
            wheel.chosenItemText = HudText(go.transform, "ChosenItem");
            var held = new GameObject("HeldItem", typeof(RectTransform));
            held.transform.SetParent(go.transform, false);
            wheel.currentlyHeldItem = held.AddComponent<RawImage>();
            return wheel;
        }

        private static TextMeshProUGUI HudText(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        // A character owned by the given player: its view first, so its parts find it when they wake.
        public static Character BuildCharacter(string name, Vector3 position, Photon.Realtime.Player owner)
        {
            var go = new GameObject("Character [" + name + "]");
            go.transform.position = position;
            PhotonView view = go.AddComponent<PhotonView>();
            view.TransferOwnership(owner);
            go.AddComponent<global::Player>();
            Character character = go.AddComponent<Character>();
            character.characterName = name;
            BodyPart(go.transform, BodypartType.Hip, new Vector3(0f, 0.9f, 0f));
            BodyPart(go.transform, BodypartType.Torso, new Vector3(0f, 1.3f, 0f));
            BodyPart(go.transform, BodypartType.Head, new Vector3(0f, 1.6f, 0f));
            BodyPart(go.transform, BodypartType.Hand_L, new Vector3(-0.4f, 1.1f, 0.1f));
            BodyPart(go.transform, BodypartType.Hand_R, new Vector3(0.4f, 1.1f, 0.1f));
            // The voice that teammates hear, at the head.
            var voice = new GameObject("Voice");
            voice.transform.SetParent(go.transform, false);
            voice.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            voice.AddComponent<CharacterVoiceHandler>();
            // The body that thrown items hit, on the characters' layer.
            go.layer = CharacterLayer;
            var body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            body.height = 1.8f;
            body.radius = 0.35f;
            return character;
        }

        private static void BodyPart(Transform body, BodypartType type, Vector3 localPosition)
        {
            var go = new GameObject(type.ToString());
            go.transform.SetParent(body, false);
            go.transform.localPosition = localPosition;
            go.AddComponent<Bodypart>().partType = type;
        }

        // The game's first-person camera rig: it sits at the local character's head.
        private static void BuildCamera()
        {
            var go = new GameObject("MainCamera");
            go.tag = "MainCamera";
            go.transform.position = LocalCharacter.Head;
            go.AddComponent<Camera>();
            go.AddComponent<MainCamera>();
            go.AddComponent<MainCameraMovement>();
        }

        // Prefabs under an inactive root (they never wake); the world's items are their clones, a bonkable rock
        // first (the first item).
        private static void BuildItems(Vector3 near)
        {
            var prefabs = new GameObject("ItemPrefabs");
            prefabs.SetActive(false);
            var made = new List<GameObject>
            {
                ItemPrefab(prefabs.transform, "RopeSpool", "Rope Spool", 1, Item.ItemTags.Climbing | Item.ItemTags.Rope, typeof(RopeSpool)),
                ItemPrefab(prefabs.transform, "BananaPeel", "Banana Peel", 2, Item.ItemTags.None, typeof(BananaPeel)),
                ItemPrefab(prefabs.transform, "Parasol", "Parasol", 3, Item.ItemTags.Tool, typeof(Parasol)),
                ItemPrefab(prefabs.transform, "RescueHook", "Rescue Hook", 4, Item.ItemTags.Tool, typeof(RescueHook)),
                ItemPrefab(prefabs.transform, "BlowDart", "Blowdart", 5, Item.ItemTags.Weapon, typeof(Action_RaycastDart)),
                ItemPrefab(prefabs.transform, "Lantern", "Lantern", 6, Item.ItemTags.None, typeof(Lantern)),
                Bandage(ItemPrefab(prefabs.transform, "Bandages", "Bandages", 8, Item.ItemTags.None, typeof(Action_ModifyStatus)))
            };
            BuildHandModel(prefabs.transform);
            Object.Instantiate(ItemPrefab(prefabs.transform, "Rock", "Rock", 7, Item.ItemTags.None, typeof(Bonkable)), near + new Vector3(2.5f, 0.15f, 0f), Quaternion.identity);
            for (int i = 0; i < made.Count; i++)
            {
                Vector3 at = near + new Vector3(1.5f + 0.8f * i, 0.15f, 1.5f);
                Object.Instantiate(made[i], at, Quaternion.identity);
            }
        }

        // Missing art: the game's hand model, which the golden grip is made from, as a blank placeholder: a mesh
        // named "Hand" of 512 points in a hand-sized box, with no faces, in the resource the grip loads.
        private static void BuildHandModel(Transform root)
        {
            var go = new GameObject("ClimbingSpikeHammered_Shitty Hand");
            go.transform.SetParent(root, false);
            var points = new Vector3[512];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new Vector3((i % 8) * 0.012f - 0.042f, -(i / 64) * 0.033f, (i / 8 % 8) * 0.006f - 0.021f);
            }
            var mesh = new Mesh { name = "Hand", vertices = points };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            UnityEngine.Resources.HostRegister("0_items/climbingspikehammered_shitty hand", go);
        }

        // The game's bandage: using it takes 0.3 off the injury status and uses it up.
        private static GameObject Bandage(GameObject prefab)
        {
            var heal = prefab.GetComponent<Action_ModifyStatus>();
            heal.statusType = CharacterAfflictions.STATUSTYPE.Injury;
            heal.changeAmount = -0.3f;
            prefab.AddComponent<Action_Consume>();
            return prefab;
        }

        private static GameObject ItemPrefab(Transform root, string name, string displayName, ushort id, Item.ItemTags tags, System.Type part)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<PhotonView>();
            Rigidbody rig = go.AddComponent<Rigidbody>();
            rig.mass = 1f;
            go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            Item item = go.AddComponent<Item>();
            go.AddComponent<ItemPhysicsSyncer>();
            item.itemID = id;
            item.UIData.itemName = displayName;
            item.itemTags = tags;
            go.AddComponent(part);
            ItemDatabase.HostAddItem(item);
            UnityEngine.Resources.HostRegister("0_Items/" + name, go);
            return go;
        }
    }
}
