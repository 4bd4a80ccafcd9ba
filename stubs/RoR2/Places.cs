// Stand-in for Risk of Rain 2 (RoR2.dll): the sacrifice zones, the finale's controllers, portals and spawn cards, and the entity states the mod hooks.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public interface IZone
    {
        bool IsInBounds(Vector3 position);
    }

    public class SphereZone : MonoBehaviour, IZone
    {
        public float radius;
        public bool IsInBounds(Vector3 position) => (position - transform.position).sqrMagnitude <= radius * radius;
    }

    public class CursedBookSacrificeZone : MonoBehaviour
    {
        public enum Behaviour { Any, OnlyUnused }

        public static readonly List<CursedBookSacrificeZone> instanceList = new List<CursedBookSacrificeZone>();
        public Behaviour behaviour;
        public UnityEvent OnTriggered;
        bool useExplicitSceneInstead;
        SceneDef explicitScene;

        void Awake() => instanceList.Add(this);
        void OnDestroy() => instanceList.Remove(this);
        public void SetDisabled(bool disabled) => enabled = !disabled;

        internal SceneDef Destination() => useExplicitSceneInstead ? explicitScene
            : SceneCatalog.FindSceneDef(SceneCatalog.mostRecentSceneDef.cachedName == "champrush" ? "ultima" : "champrush");
    }

    public class InteractableSpawnCard : ScriptableObject
    {
        public GameObject prefab;
        internal GameObject Spawn(Vector3 position) => Object.Instantiate(prefab, position, Quaternion.identity);
    }

    public class PortalSpawner : MonoBehaviour
    {
        InteractableSpawnCard portalSpawnCard;
        string spawnMessageToken;

        public bool AttemptSpawnPortalServer() => On.RoR2.PortalSpawner.Chain(self =>
        {
            if (!self.portalSpawnCard)
            {
                return false;
            }
            self.portalSpawnCard.Spawn(self.transform.position);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = self.spawnMessageToken });
            return true;
        })(this);
    }

    public class EscapeSequenceController : MonoBehaviour
    {
        public bool isInMainSequence { get; private set; }
        /// <summary>
        /// This only marks the main sequence as begun; the game's controller also starts the escape
        /// countdown.
        /// </summary>
        public void BeginEscapeSequence() => On.RoR2.EscapeSequenceController.Chain(self => self.isInMainSequence = true)(this);
    }

    public class VoidRaidGauntletController : MonoBehaviour
    {
        public class DonutInfo
        {
            public GameObject root;
            public Transform crabPosition, returnPoint;
        }

        DonutInfo currentDonut;
        public bool outroPortalSpawned { get; private set; }
        public void SpawnOutroPortal() => On.RoR2.VoidRaidGauntletController.Chain(self => self.outroPortalSpawned = true)(this);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state { get; private set; }

        /// <summary>
        /// The new state is entered at once here, whereas in Risk of Rain 2 SetNextState only
        /// queues it and the machine switches on its next update.
        /// </summary>
        public void SetNextState(EntityStates.EntityState next)
        {
            state = next;
            next.outer = this;
            next.OnEnter();
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public virtual void OnEnter() { }
    }

    public class Idle : EntityState
    {
    }
}

namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class EncounterFinished : EntityState
    {
        public RoR2.InteractableSpawnCard teleporterCard;

        public override void OnEnter() => On.EntityStates.Missions.ProvidenceBossEncounter.EncounterFinished.Chain(self =>
        {
            if (self.teleporterCard)
            {
                self.teleporterCard.Spawn(self.outer.transform.position);
            }
        })(this);
    }
}

namespace EntityStates.Interactables.MSObelisk
{
    public class EndingGame : EntityState
    {
        public void DoFinalAction() => On.EntityStates.Interactables.MSObelisk.EndingGame.Chain(self =>
            RoR2.Run.instance.AdvanceStage(RoR2.SceneCatalog.FindSceneDef("limbo")))(this);
    }
}
