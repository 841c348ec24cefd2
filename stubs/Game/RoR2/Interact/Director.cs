// Stand-in for the game's scene population (SceneDirector, DirectorCore, DirectorCardCategorySelection,
// DirectorCard, SpawnCard, InteractableSpawnCard, DirectorSpawnRequest, DirectorPlacementRule,
// WeightedSelection<T>): a stage draws cards from a small deck with the run's stage RNG until its
// credits run out and spawns each through DirectorCore.TrySpawnObject.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        private readonly List<ChoiceInfo> _choices = new List<ChoiceInfo>();

        public int Count => _choices.Count;
        public float totalWeight => _choices.Sum(c => c.weight);
        public void AddChoice(T value, float weight) => _choices.Add(new ChoiceInfo { value = value, weight = weight });
        public ChoiceInfo GetChoice(int i) => _choices[i];
        public void RemoveChoice(int i) => _choices.RemoveAt(i);

        /// <summary>The choice at a point in [0,1) of the cumulative weights.</summary>
        public T Evaluate(float normalizedIndex)
        {
            float at = normalizedIndex * totalWeight;
            foreach (var c in _choices)
                if ((at -= c.weight) < 0f) return c.value;
            return _choices.Count > 0 ? _choices[_choices.Count - 1].value : default;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
        /// <summary>The stand-in's interactable kind this card builds (StandIn.Interactables).</summary>
        internal string kind;
    }

    public class InteractableSpawnCard : SpawnCard { }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1;
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = new Category[0];

        /// <summary>Each card weighs its share of its category's weight.</summary>
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            var selection = new WeightedSelection<DirectorCard>();
            foreach (var cat in categories)
            {
                // Cards are dropped here only when they or their spawn card are null, whereas the
                // game's version also leaves out cards that are not available.
                var cards = (cat.cards ?? new DirectorCard[0]).Where(c => c?.spawnCard != null).ToArray();
                float sum = cards.Sum(c => c.selectionWeight);
                if (cat.selectionWeight <= 0f || sum <= 0f) continue;
                foreach (var card in cards) selection.AddChoice(card, cat.selectionWeight * card.selectionWeight / sum);
            }
            return selection;
        }
    }

    public class DirectorPlacementRule
    {
        public Vector3 position;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }

        private void Awake() => instance = this;

        /// <summary>
        /// The object spawns at exactly the rule's position and fails only when the request or its
        /// card is null, whereas the game's version places it through the node graph and can return
        /// null when no spot is found.
        /// </summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) =>
            On.RoR2.DirectorCore.Chain_TrySpawnObject(static (self, request) =>
                request?.spawnCard == null ? null : StandIn.Interactables.Instantiate(request.spawnCard, request.placementRule?.position ?? Vector3.zero)
            )(this, directorSpawnRequest);
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;
        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;
        public int interactableCredit;

        static SceneDirector() => StandIn.World.OnReset += () =>
        {
            onGenerateInteractableCardSelection = null;
            onSpawnInteractableServer = null;
        };

        public WeightedSelection<DirectorCard> GenerateInteractableCardSelection() =>
            On.RoR2.SceneDirector.Chain_GenerateInteractableCardSelection(static self =>
            {
                var deck = StandIn.Interactables.Deck();
                onGenerateInteractableCardSelection?.Invoke(self, deck);
                return deck.GenerateDirectorCardWeightedSelection();
            })(this);

        /// <summary>Spends the credits on cards drawn with the run's stage RNG (at most 40 draws).</summary>
        public void PopulateScene()
        {
            var selection = GenerateInteractableCardSelection();
            int credit = interactableCredit;
            for (int draws = 0; draws < 40 && credit > 0 && selection != null; draws++)
            {
                for (int i = selection.Count - 1; i >= 0; i--)
                    if ((selection.GetChoice(i).value?.spawnCard?.directorCreditCost ?? int.MaxValue) > credit) selection.RemoveChoice(i);
                if (selection.Count == 0) break;
                var card = selection.Evaluate(StandIn.Interactables.Roll());
                credit -= card.spawnCard.directorCreditCost;
                var spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card.spawnCard,
                    new DirectorPlacementRule { position = StandIn.Interactables.NextPosition() }));
                if (spawned != null) onSpawnInteractableServer?.Invoke(this, spawned, card);
            }
        }
    }
}
