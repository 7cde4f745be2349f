// The host's part: lays out the loader's folders, builds a small world, creates the plug-in as the loader does
// and runs frames at 60 Hz in real time, reading host actions from standard input, one a line (see README.md):
//   wait SECONDS | key NAME | hold NAME | release NAME | move X Y Z | join NAME | speak NAME SECONDS
//   | toss NAME X Y Z | call TYPE.METHOD ARGS... | click NAME | dump | quit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakCompanion.Example
{
    internal static class Program
    {
        private const float FrameSeconds = 1f / 60f;
        private const float WalkSpeed = 3f;
        private const string LocalName = "Host";
        // The plug-in's and the game's private members, read or called as the engine does.
        private const BindingFlags PrivateMember = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly MethodInfo VoiceFilter = typeof(CharacterVoiceHandler).GetMethod("OnAudioFilterRead", PrivateMember);

        // The host's microphone: one device at the rate the plug-in records at.
        private const string MicDevice = "Host Microphone";
        private const int MicRate = 16000;

        private static readonly BlockingCollection<string> Actions = new BlockingCollection<string>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<(Photon.Realtime.Player Player, Character Character)> Remotes = new List<(Photon.Realtime.Player, Character)>();
        private static double _nextFrameAt;
        private static int _waitFrames;
        private static Vector3? _walkTarget;
        private static int _sentEventsSeen;
        private static double _micPhase;
        // Teammates speaking: the frames left of each one's voice, and the tone's phase.
        private static readonly Dictionary<Character, int> SpeakingFrames = new Dictionary<Character, int>();
        private static double _voicePhase;
        // The item each joined teammate owns, as its owner sees it: where it lies, or a toss in flight.
        private sealed class OwnedItem
        {
            public Character Owner;
            public Item Item;
            public Vector3 From, To;
            public int Frame, Frames;
        }
        private static readonly List<OwnedItem> OwnedItems = new List<OwnedItem>();

        private static int Main()
        {
            HostWorld.LayOutFolders(Path.Combine(Path.GetTempPath(), "PeakCompanionExample"));
            HostWorld.Build(LocalName);
            Microphone.HostSetDevice(MicDevice);

            // The loader's part: a GameObject with the [BepInPlugin] class (Awake runs inside AddComponent).
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent(typeof(PeakCompanion.Plugin));
            _sentEventsSeen = PhotonNetwork.SentEvents.Count;

            var reader = new Thread(ReadActions) { IsBackground = true, Name = "stdin" };
            reader.Start();

            _nextFrameAt = Clock.Elapsed.TotalSeconds;
            bool quit = false;
            while (!quit)
            {
                while (_waitFrames == 0 && Actions.TryTake(out string line))
                {
                    if (!Execute(line))
                    {
                        quit = true;
                        break;
                    }
                }
                if (quit || (_waitFrames == 0 && Actions.IsCompleted))
                {
                    break;
                }
                Frame();
                if (_waitFrames > 0)
                {
                    _waitFrames--;
                }
            }

            EngineLoop.Shutdown();
            Console.Out.Flush();
            // The bridge's listener threads end with the process.
            Environment.Exit(0);
            return 0;
        }

        private static void ReadActions()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                {
                    Actions.Add(line);
                }
            }
            Actions.CompleteAdding();
        }

        // One frame at 60 Hz, paced to real time: the walk step, the engine's frame, then the events that the
        // local client sent to others come back from each joined player as its own.
        private static void Frame()
        {
            double now = Clock.Elapsed.TotalSeconds;
            if (_nextFrameAt > now)
            {
                Thread.Sleep(TimeSpan.FromSeconds(_nextFrameAt - now));
            }
            _nextFrameAt = Math.Max(_nextFrameAt + FrameSeconds, Clock.Elapsed.TotalSeconds - FrameSeconds);

            StepWalk();
            FeedMicrophone();
            PlayTeammateVoices();
            SendOwnedItemPackages();
            EngineLoop.RunFrame(FrameSeconds);
            EchoSentEvents();
        }

        // The player speaks (a 440 Hz tone) while the push-to-talk button is held: the fifth mouse button,
        // KeyCode.Mouse4, which the plug-in's default "Mouse5" names; the microphone hears silence otherwise.
        private static void FeedMicrophone()
        {
            bool speaking = Input.GetKey(KeyCode.Mouse4);
            var samples = new float[(int)Math.Round(MicRate * FrameSeconds)];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = speaking ? 0.3f * (float)Math.Sin(_micPhase) : 0f;
                _micPhase += 2 * Math.PI * 440 / MicRate;
            }
            Microphone.HostFeed(samples);
        }

        // The engine's audio callback: each teammate's voice handler passes a frame of its voice (stereo, at the
        // output rate) through its filter chain, a 330 Hz tone while that teammate speaks and silence otherwise.
        private static void PlayTeammateVoices()
        {
            int rate = AudioSettings.outputSampleRate;
            var data = new float[2 * (int)Math.Round(rate * FrameSeconds)];
            foreach (var remote in Remotes)
            {
                CharacterVoiceHandler voice = remote.Character != null ? remote.Character.GetComponentInChildren<CharacterVoiceHandler>(false) : null;
                if (voice == null)
                {
                    continue;
                }
                SpeakingFrames.TryGetValue(remote.Character, out int left);
                SpeakingFrames[remote.Character] = Math.Max(0, left - 1);
                for (int i = 0; i < data.Length; i += 2)
                {
                    data[i] = data[i + 1] = left > 0 ? 0.3f * (float)Math.Sin(_voicePhase) : 0f;
                    _voicePhase += 2 * Math.PI * 330 / rate;
                }
                VoiceFilter.Invoke(voice, new object[] { data, 2 });
            }
        }

        // Each owner sends its item's physics package every frame: a toss flies straight to its spot in a second,
        // then the item lies still there.
        private static void SendOwnedItemPackages()
        {
            foreach (OwnedItem owned in OwnedItems)
            {
                if (owned.Item == null)
                {
                    continue;
                }
                bool flying = owned.Frame < owned.Frames;
                owned.Frame = Math.Min(owned.Frame + 1, owned.Frames);
                owned.Item.GetComponent<ItemPhysicsSyncer>().HostReceivePackage(new ItemPhysicsSyncData
                {
                    position = Vector3.Lerp(owned.From, owned.To, owned.Frames > 0 ? (float)owned.Frame / owned.Frames : 1f),
                    rotation = owned.Item.transform.rotation,
                    linearVelocity = flying ? (owned.To - owned.From) / (owned.Frames * FrameSeconds) : Vector3.zero,
                });
            }
        }

        private static void StepWalk()
        {
            Character local = HostWorld.LocalCharacter;
            if (_walkTarget == null || local == null)
            {
                return;
            }
            Vector3 position = local.transform.position;
            Vector3 toTarget = _walkTarget.Value - position;
            float step = WalkSpeed * FrameSeconds;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            if (flat.sqrMagnitude > 0.0001f && local.data != null)
            {
                local.data.lookDirection = flat.normalized;
                local.data.lookDirection_Flat = flat.normalized;
            }
            if (toTarget.magnitude <= step)
            {
                local.transform.position = _walkTarget.Value;
                _walkTarget = null;
            }
            else
            {
                local.transform.position = position + toTarget.normalized * step;
            }
            if (local.data != null)
            {
                local.data.isGrounded = true;
                local.data.groundPos = local.transform.position;
            }
        }

        private static void EchoSentEvents()
        {
            List<PhotonNetwork.SentEvent> sent = PhotonNetwork.SentEvents;
            int end = sent.Count;
            for (int i = _sentEventsSeen; i < end; i++)
            {
                PhotonNetwork.SentEvent e = sent[i];
                foreach (var remote in Remotes.ToArray())
                {
                    if (ReachesPlayer(e.Options, remote.Player))
                    {
                        PhotonNetwork.HostDeliverEvent(remote.Player, e.Code, e.Content);
                    }
                }
            }
            _sentEventsSeen = end;
        }

        private static bool ReachesPlayer(RaiseEventOptions options, Photon.Realtime.Player player)
        {
            if (options == null)
            {
                return false;
            }
            if (options.TargetActors != null)
            {
                return Array.IndexOf(options.TargetActors, player.ActorNumber) >= 0;
            }
            return options.Receivers == ReceiverGroup.Others || options.Receivers == ReceiverGroup.All;
        }

        // ═══ Host actions ═══

        // False on quit.
        private static bool Execute(string line)
        {
            Console.WriteLine("> " + line);
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0].ToLowerInvariant();
            try
            {
                switch (verb)
                {
                    case "wait":
                        _waitFrames = Math.Max(0, (int)Math.Round(ParseFloat(parts[1]) / FrameSeconds));
                        break;
                    case "key":
                        PressKeys(parts[1]);
                        break;
                    case "hold":
                        foreach (KeyCode key in ParseKeys(parts[1])) Input.SetKeyState(key, true);
                        break;
                    case "release":
                        foreach (KeyCode key in ParseKeys(parts[1]).Reverse()) Input.SetKeyState(key, false);
                        break;
                    case "move":
                        _walkTarget = new Vector3(ParseFloat(parts[1]), ParseFloat(parts[2]), ParseFloat(parts[3]));
                        break;
                    case "join":
                        Join(string.Join(" ", parts.Skip(1)));
                        break;
                    case "toss":
                        Toss(string.Join(" ", parts.Skip(1).Take(parts.Length - 4)), new Vector3(ParseFloat(parts[parts.Length - 3]), ParseFloat(parts[parts.Length - 2]), ParseFloat(parts[parts.Length - 1])));
                        break;
                    case "speak":
                        Speak(string.Join(" ", parts.Skip(1).Take(parts.Length - 2)), ParseFloat(parts[parts.Length - 1]));
                        break;
                    case "call":
                        Call(parts[1], parts.Skip(2).ToArray());
                        break;
                    case "click":
                        Click(string.Join(" ", parts.Skip(1)));
                        break;
                    case "dump":
                        Dump();
                        break;
                    case "quit":
                        return false;
                    default:
                        Console.WriteLine("! unknown action: " + verb);
                        break;
                }
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine("! " + verb + " failed: " + inner.GetType().Name + ": " + inner.Message);
                string top = inner.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
                if (!string.IsNullOrEmpty(top))
                {
                    Console.WriteLine("!   " + top);
                }
            }
            return true;
        }

        // Press in one frame, release in the next; a combo's modifiers are held around the key.
        private static void PressKeys(string combo)
        {
            KeyCode[] keys = ParseKeys(combo);
            foreach (KeyCode key in keys) Input.SetKeyState(key, true);
            foreach (KeyCode key in keys.Reverse()) Input.SetKeyState(key, false);
            Frame();
            Frame();
        }

        private static KeyCode[] ParseKeys(string combo)
        {
            return combo.Split('+').Select(ParseKey).ToArray();
        }

        private static KeyCode ParseKey(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "alt": return KeyCode.LeftAlt;
                case "ctrl":
                case "control": return KeyCode.LeftControl;
                case "shift": return KeyCode.LeftShift;
                case "cmd": return KeyCode.LeftCommand;
                case "esc": return KeyCode.Escape;
                case "enter": return KeyCode.Return;
            }
            if (name.Length == 1 && char.IsDigit(name[0]))
            {
                return KeyCode.Alpha0 + (name[0] - '0');
            }
            if (Enum.TryParse(name, true, out KeyCode key))
            {
                return key;
            }
            throw new ArgumentException("no key named " + name);
        }

        // A remote player joins; its character stands near the local one.
        private static void Join(string name)
        {
            Photon.Realtime.Player player = PhotonNetwork.HostAddRemotePlayer(name);
            Vector3 at = HostWorld.LocalCharacter.transform.position + new Vector3(-2f, 0f, -1f);
            Character character = HostWorld.BuildCharacter(name, at, player);
            Remotes.Add((player, character));
            Console.WriteLine("< " + player);

            // It owns the item lying nearest to it that no one else owns.
            Item item = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                .Where(i => i.itemState == ItemState.Ground && i.photonView.IsMine && i.GetComponent<ItemPhysicsSyncer>() != null)
                .OrderBy(i => Vector3.Distance(i.transform.position, at))
                .FirstOrDefault();
            if (item != null)
            {
                item.photonView.TransferOwnership(player);
                Vector3 lies = item.transform.position;
                OwnedItems.Add(new OwnedItem { Owner = character, Item = item, From = lies, To = lies });
                Console.WriteLine("< " + name + " owns " + item.name);
            }
        }

        // A joined teammate tosses its item: as its owner sees it, the item flies to X Y Z.
        private static void Toss(string name, Vector3 to)
        {
            OwnedItem owned = OwnedItems.FirstOrDefault(o => o.Owner != null && o.Owner.characterName == name)
                ?? throw new ArgumentException("no teammate named " + name + " owns an item");
            owned.From = owned.To;
            owned.To = to;
            owned.Frame = 0;
            owned.Frames = (int)Math.Round(1f / FrameSeconds);
        }

        // A joined teammate speaks for that long.
        private static void Speak(string name, float seconds)
        {
            Character character = Remotes.FirstOrDefault(r => r.Player.NickName == name).Character
                ?? throw new ArgumentException("no teammate named " + name);
            SpeakingFrames[character] = (int)Math.Round(seconds / FrameSeconds);
        }

        // The game calls a method on the first live object of a game type, or on the one named with TYPE@NAME.
        private static void Call(string target, string[] args)
        {
            int dot = target.LastIndexOf('.');
            if (dot <= 0)
            {
                throw new ArgumentException("write TYPE.METHOD or TYPE@NAME.METHOD");
            }
            string typeName = target.Substring(0, dot);
            string methodName = target.Substring(dot + 1);
            string objectName = null;
            int at = typeName.IndexOf('@');
            if (at > 0)
            {
                objectName = typeName.Substring(at + 1);
                typeName = typeName.Substring(0, at);
            }
            Type type = FindGameType(typeName) ?? throw new ArgumentException("no game type " + typeName);

            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            MethodInfo[] candidates = type.GetMethods(flags).Where(m => m.Name == methodName && !m.ContainsGenericParameters).ToArray();
            MethodInfo method = candidates.FirstOrDefault(m => m.GetParameters().Length == args.Length)
                ?? candidates.FirstOrDefault(m => m.GetParameters().Length > args.Length
                    && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue || p.IsOut))
                ?? throw new ArgumentException($"no method {methodName} on {type.Name} taking {args.Length} argument(s)");

            object instance = null;
            if (!method.IsStatic)
            {
                instance = objectName != null ? FindNamed(type, objectName) : FindFirst(type) ?? throw new InvalidOperationException("no live " + type.Name);
            }
            ParameterInfo[] ps = method.GetParameters();
            object[] values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                values[i] = i < args.Length ? Convert(args[i], ps[i].ParameterType) : ps[i].IsOut ? null : ps[i].DefaultValue;
            }
            object result = method.Invoke(instance, values);
            if (method.ReturnType != typeof(void))
            {
                Console.WriteLine("< " + (result ?? "null"));
            }
        }

        private static Type FindGameType(string name)
        {
            return typeof(Character).Assembly.GetTypes()
                .Where(t => typeof(UnityEngine.Object).IsAssignableFrom(t) || (t.IsAbstract && t.IsSealed))
                .FirstOrDefault(t => t.FullName == name || t.Name == name);
        }

        // The live objects of a game type (FindObjectsByType<T> for a type known only at run time).
        private static Array FindAll(Type type)
        {
            MethodInfo find = typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(m => m.Name == "FindObjectsByType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
            return (Array)find.MakeGenericMethod(type).Invoke(null, new object[] { FindObjectsSortMode.None });
        }

        private static UnityEngine.Object FindFirst(Type type)
        {
            Array found = FindAll(type);
            return found.Length > 0 ? (UnityEngine.Object)found.GetValue(0) : null;
        }

        // Numbers, bools, strings, enums, vectors written as x,y,z (or x,y), and game objects by name ("null": none).
        private static object Convert(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (text == "null" && !type.IsValueType) return null;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector3))
            {
                float[] v = ParseFloats(text, 3);
                return new Vector3(v[0], v[1], v[2]);
            }
            if (type == typeof(Vector2))
            {
                float[] v = ParseFloats(text, 2);
                return new Vector2(v[0], v[1]);
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                return text == "null" ? null : FindNamed(type, text);
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // A live object of a game type by its name (or the start of it), or by the name of the character it belongs to.
        private static UnityEngine.Object FindNamed(Type type, string name)
        {
            foreach (UnityEngine.Object o in FindAll(type))
            {
                if (o.name == name || o.name.StartsWith(name + " ", StringComparison.Ordinal) || o.name.StartsWith(name + "(", StringComparison.Ordinal)
                    || (o is Component c && c.GetComponentInParent<Character>()?.characterName == name))
                {
                    return o;
                }
            }
            throw new ArgumentException($"no {type.Name} named {name}");
        }

        private static float[] ParseFloats(string text, int count)
        {
            float[] values = text.Split(',').Select(ParseFloat).ToArray();
            if (values.Length != count)
            {
                throw new ArgumentException($"write {count} numbers joined by commas: {text}");
            }
            return values;
        }

        private static float ParseFloat(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        // The player points at the shown UI control named or labelled so and clicks it: the pointer enters it,
        // then the left click goes to its button, or else to the first click handler above it.
        private static void Click(string label)
        {
            GameObject target = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
                .Select(r => r.gameObject)
                .Where(g => g.activeInHierarchy && (g.GetComponent<UnityEngine.UI.Selectable>() != null || g.GetComponent<UnityEngine.EventSystems.IPointerClickHandler>() != null))
                .FirstOrDefault(g => g.name == label || g.GetComponentInChildren<TMPro.TMP_Text>(false)?.text == label)
                ?? throw new ArgumentException("no control shown named or labelled " + label);
            var pointer = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            {
                button = UnityEngine.EventSystems.PointerEventData.InputButton.Left
            };
            target.GetComponentInParent<UnityEngine.EventSystems.IPointerEnterHandler>()?.OnPointerEnter(pointer);
            UnityEngine.UI.Button button = target.GetComponentInParent<UnityEngine.UI.Button>();
            if (button == null)
            {
                target.GetComponentInParent<UnityEngine.EventSystems.IPointerClickHandler>()?.OnPointerClick(pointer);
            }
            else if (button.interactable)
            {
                button.onClick.Invoke();
            }
            else
            {
                Console.WriteLine("! " + label + " is locked");
            }
        }

        // One JSON line: the time, the player's and the companion's positions, their distance and the companion's state.
        private static void Dump()
        {
            Character local = HostWorld.LocalCharacter;
            MonoBehaviour companion = FindCompanion();
            var json = new JObject
            {
                ["time"] = Math.Round(Time.time, 2),
                ["player"] = local != null ? Vec(local.transform.position) : null,
            };
            if (local != null && local.data != null)
            {
                CharacterAfflictions a = local.refs.afflictions;
                json["playerView"] = local.photonView.ViewID;
                json["playerStamina"] = Math.Round(local.data.currentStamina, 3);
                json["playerWeight"] = a != null ? Math.Round(a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight), 4) : 0;
                json["playerHot"] = a != null ? Math.Round(a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot), 4) : 0;
                json["playerItem"] = local.data.currentItem != null ? local.data.currentItem.UIData.itemName : null;
            }
            if (companion != null)
            {
                json["companion"] = Vec(companion.transform.position);
                if (local != null)
                {
                    json["distance"] = Math.Round(Vector3.Distance(local.transform.position, companion.transform.position), 2);
                }
                object state = companion.GetType().GetMethod("BuildCompanionState")?.Invoke(companion, null);
                json["state"] = state != null ? JToken.FromObject(state) : null;
                // The companion's own bubble, emote and ghost look (private to the controller, so read by reflection).
                json["bubble"] = (companion.GetType().GetField("_bubbleUI", PrivateMember)?.GetValue(companion) as PeakCompanion.UI.WorldBubbleUI)?.CurrentText;
                json["emote"] = companion.GetType().GetField("_activeEmote", PrivateMember)?.GetValue(companion) as string;
                json["ghost"] = (companion.GetType().GetField("_visualManager", PrivateMember)?.GetValue(companion) as PeakCompanion.Visual.CompanionVisualManager)?.IsGhostMode;
            }
            else
            {
                json["companion"] = null;
            }
            json["remotes"] = RemoteCompanions();
            json["teammateItems"] = new JArray(OwnedItems.Where(o => o.Item != null).Select(o => new JObject
            {
                ["owner"] = o.Owner.characterName,
                ["item"] = o.Item.name,
                ["position"] = Vec(o.Item.transform.position),
                ["sleeping"] = o.Item.rig.IsSleeping(),
            }));
            Console.WriteLine(json.ToString(Formatting.None));
        }

        // The teammates' companions as this client shows them (PhotonSync's RemoteCompanionProxy for each actor,
        // internal to the plug-in, so read by reflection): whether the actor's capability handshake came in,
        // where the proxy is, its speaker name, its last bubble text and its last emote.
        private static JArray RemoteCompanions()
        {
            var list = new JArray();
            var sync = PeakCompanion.Network.PhotonSync.Instance;
            if (sync == null || !(typeof(PeakCompanion.Network.PhotonSync).GetField("_remotes", PrivateMember)?.GetValue(sync) is System.Collections.IDictionary remotes))
            {
                return list;
            }
            foreach (System.Collections.DictionaryEntry entry in remotes)
            {
                var proxy = entry.Value as MonoBehaviour;
                if (proxy == null)
                {
                    continue;
                }
                var bubble = proxy.GetType().GetField("_bubble", PrivateMember)?.GetValue(proxy) as PeakCompanion.UI.WorldBubbleUI;
                list.Add(new JObject
                {
                    ["actor"] = (int)entry.Key,
                    ["handshake"] = sync.IsActorModded((int)entry.Key, PeakCompanion.Network.PhotonSync.AllCapabilities),
                    ["position"] = Vec(proxy.transform.position),
                    ["speaker"] = bubble != null ? typeof(PeakCompanion.UI.WorldBubbleUI).GetField("_speakerName", PrivateMember)?.GetValue(bubble) as string : null,
                    ["bubble"] = bubble?.CurrentText,
                    ["emote"] = proxy.GetType().GetField("_activeEmote", PrivateMember)?.GetValue(proxy) as string,
                });
            }
            return list;
        }

        // CompanionController.ActiveInstance (internal to the plug-in's assembly, so read by reflection).
        private static MonoBehaviour FindCompanion()
        {
            PropertyInfo active = typeof(PeakCompanion.Core.CompanionController)
                .GetProperty("ActiveInstance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var companion = active?.GetValue(null) as MonoBehaviour;
            return companion != null ? companion : UnityEngine.Object.FindObjectsByType<PeakCompanion.Core.CompanionController>(FindObjectsSortMode.None).FirstOrDefault();
        }

        private static JArray Vec(Vector3 v) => new JArray(Math.Round(v.x, 2), Math.Round(v.y, 2), Math.Round(v.z, 2));
    }
}
