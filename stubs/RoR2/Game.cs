// Stand-in for Risk of Rain 2 (RoR2.dll): the application, the run and its stages, scenes, chat and the game's start-up for the host.
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onUpdate;

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
            // Builds the shrine beam prefab and the portal spawn card in code and files them under
            // their Addressables keys; in the game these assets load from its bundles, not from
            // RoR2Application.
            var shader = new Shader("Hopoo Games/FX/Cloud Remap", ("_TintColor", ShaderPropertyType.Color), ("_RemapTex", ShaderPropertyType.Texture));
            var ramp = new Texture2D(4, 1) { name = "texRampHallowing" };
            ramp.SetPixels(Enumerable.Range(0, 4).Select(i => new Color(0.5f + 0.1f * i, 0.4f, 1f, 0.25f * (i + 1))).ToArray());
            var material = new Material(shader) { name = "matHallowingBeam" };
            material.SetColor(Shader.PropertyToID("_TintColor"), new Color(0.8f, 0.6f, 1f));
            material.SetTexture("_RemapTex", ramp);
            var shrine = new GameObject("HallowingShrineBase") { asset = true };
            var pivot = new GameObject("Pivot");
            pivot.transform.parent = shrine.transform;
            var beam = new GameObject("Beam");
            beam.transform.parent = pivot.transform;
            beam.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            var main = beam.AddComponent<ParticleSystem>().main;
            main.duration = 4f;
            main.startLifetime = 6f;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.5f, 1f));
            beam.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { material };
            Addressables.catalog["RoR2/DLC4/HallowingShrineBase.prefab"] = shrine;
            Addressables.catalog["RoR2/Base/PortalMS/iscMSPortal.asset"] = new InteractableSpawnCard { name = "iscMSPortal", prefab = new GameObject("PortalMS") { asset = true } };
        }

        void Update() => onUpdate?.Invoke();
    }

    public class ExpansionDef : ScriptableObject
    {
    }

    public enum SceneType { Stage, Intermission }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType;
        public ExpansionDef requiredExpansion;
    }

    public static class SceneCatalog
    {
        static readonly ExpansionDef dlc4 = new ExpansionDef { name = "DLC4" };
        public static readonly SceneDef[] allSceneDefs =
        {
            Scene("golemplains", SceneType.Stage, null), Scene("moon2", SceneType.Stage, null), Scene("voidraid", SceneType.Intermission, null),
            Scene("champrush", SceneType.Intermission, dlc4), Scene("ultima", SceneType.Intermission, dlc4),
            Scene("mysteryspace", SceneType.Intermission, null), Scene("limbo", SceneType.Intermission, null),
        };

        static SceneDef Scene(string name, SceneType type, ExpansionDef expansion) => new SceneDef { name = name, cachedName = name, sceneType = type, requiredExpansion = expansion };

        public static SceneDef mostRecentSceneDef { get; internal set; }
        /// <summary>
        /// Knows only the seven scenes above, so any other name gives null, and
        /// GetSceneDefForCurrentScene gives null for that scene too.
        /// </summary>
        public static SceneDef FindSceneDef(string name) => allSceneDefs.FirstOrDefault(s => s.cachedName == name);
        public static SceneDef GetSceneDefForCurrentScene() => FindSceneDef(SceneManager.GetActiveScene().name);
    }

    public class GameEndingDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class GameEndings
        {
            public static readonly GameEndingDef ObliterationEnding = new GameEndingDef { name = "ObliterationEnding" };
        }
    }

    public class Run : MonoBehaviour
    {
        readonly HashSet<string> eventFlags = new HashSet<string>();
        public static Run instance { get; private set; }
        public readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>();
        public List<PickupIndex> availablePageTierDropList = new List<PickupIndex>();
        public Dictionary<ItemTier, List<PickupIndex>> allAvailableTierDroplists = new Dictionary<ItemTier, List<PickupIndex>>();
        public GameEndingDef gameOverEnding { get; private set; }

        void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            // Turns on every expansion that any scene needs; the game enables expansions from the
            // run's rule book.
            enabledExpansions.UnionWith(SceneCatalog.allSceneDefs.Where(s => s.requiredExpansion).Select(s => s.requiredExpansion));
            BuildDropTable();
        }

        void OnDestroy() => instance = instance == this ? null : instance;

        public bool GetEventFlag(string name) => eventFlags.Contains(name);
        public void SetEventFlag(string name) => eventFlags.Add(name);
        public void ResetEventFlag(string name) => eventFlags.Remove(name);
        public bool IsExpansionEnabled(ExpansionDef expansion) => enabledExpansions.Contains(expansion);
        /// <summary>
        /// Only records the ending; in the game this also ends the run.
        /// </summary>
        public void BeginGameOver(GameEndingDef ending) => gameOverEnding = ending;

        public void BuildDropTable() => On.RoR2.Run.ChainBuildDropTable(self =>
        {
            // Fills only the Special-tier lists; the game builds lists for every tier.
            var pages = ItemCatalog.allItemDefs.Where(i => i.tier == ItemTier.Special).Select(i => PickupCatalog.FindPickupIndex(i.itemIndex));
            self.availablePageTierDropList = pages.ToList();
            self.allAvailableTierDroplists[ItemTier.Special] = pages.ToList();
        })(this);

        public void AdvanceStage(SceneDef nextScene) => On.RoR2.Run.ChainAdvanceStage((self, next) =>
        {
            // Loads the scene and creates the Stage at once; the game asks its network manager to
            // change the scene instead.
            SceneManager.LoadScene(next.cachedName);
            SceneCatalog.mostRecentSceneDef = next;
            new GameObject("Stage").AddComponent<Stage>();
        })(this, nextScene);
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onServerStageBegin;

        void Awake()
        {
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                player.master.SpawnBody();
            }
            if (NetworkServer.active)
            {
                onServerStageBegin?.Invoke(this);
            }
        }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;
        void OnEnable() => instance = this;
        void OnDisable() => instance = instance == this ? null : instance;
    }

    public struct LayerIndex
    {
        public int intIndex;
        public LayerMask mask => 1 << intIndex;
        public static readonly LayerIndex world = new LayerIndex { intIndex = 11 };
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();

        public class SimpleChatMessage
        {
            public string baseToken;
        }

        /// <summary>
        /// Keeps only the token in a local list; the game sends the message to every client's chat.
        /// </summary>
        public static void SendBroadcastChat(SimpleChatMessage message) => log.Add(message.baseToken);
    }

    // Stand-in only: the game's own start-up, run start and player spawn, done for the host (example/, tests).
    public static class GameHost
    {
        public static void Boot() => new GameObject("RoR2Application").AddComponent<RoR2Application>();

        public static Run StartRun(string sceneName)
        {
            foreach (var player in PlayerCharacterMasterController.instances.ToList())
            {
                UnityEngine.Object.Destroy(player.gameObject);
            }
            if (Run.instance)
            {
                UnityEngine.Object.Destroy(Run.instance.gameObject);
            }
            var runObject = new GameObject("Run");
            runObject.AddComponent<DLC4ProgressionController>();
            runObject.AddComponent<CatastropheProvider>();
            var run = runObject.AddComponent<Run>();
            run.AdvanceStage(SceneCatalog.FindSceneDef(sceneName));
            return run;
        }

        public static CharacterMaster SpawnPlayer(string name, bool local)
        {
            var masterObject = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(masterObject);
            masterObject.AddComponent<Inventory>();
            var master = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<PlayerCharacterMasterController>();
            master.SpawnBody();
            if (local)
            {
                LocalUserManager.localUsersList.Clear();
                LocalUserManager.localUsersList.Add(new LocalUser { cachedMaster = master });
            }
            return master;
        }
    }
}

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
        }

        public readonly List<Vector3> nodePositions = new List<Vector3>();
        public int GetNodeCount() => nodePositions.Count;

        public bool GetNodePosition(NodeIndex index, out Vector3 position)
        {
            bool valid = index.nodeIndex >= 0 && index.nodeIndex < nodePositions.Count;
            position = valid ? nodePositions[index.nodeIndex] : Vector3.zero;
            return valid;
        }
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public static event Action<NetworkClient> onStartClientGlobal;

        public static NetworkClient StartHost()
        {
            NetworkServer.Listen(7777);
            return StartClient();
        }

        public static NetworkClient StartClient()
        {
            var client = new NetworkClient();
            onStartClientGlobal?.Invoke(client);
            return client;
        }
    }
}
