// Stand-in for the game, which is not here. It holds, under the type and field names that the
// reader looks for, a run with one player built from its command line, an overlay stack and the
// merchant's cards, then waits until it is killed:
//   SlayStandIn CHARACTER deck-ids relic-ids [reward-ids] [merchant-ids]
// Each list is comma-separated; an empty or missing reward list means no reward screen is open.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal static class StandIn {
    // Keeps every object reachable, as the game's own roots would.
    private static readonly List<object> Alive = new();

    public static void Main(string[] args) {
        List<Model> Models(int i) => (i < args.Length ? args[i] : "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => new Model(id)).ToList();

        // A card reward opens from the rewards screen, so both are on the stack.
        var overlays = new NOverlayStack();
        var rewards = Models(3);
        if (rewards.Count > 0) {
            overlays._overlays.Add(new NRewardsScreen());
            overlays._overlays.Add(new NCardRewardSelectionScreen(rewards));
        }
        Alive.Add(overlays);

        foreach (var card in Models(4))
            Alive.Add(new NMerchantCard(new MerchantCardEntry(new CardCreationResult(card))));

        // The run comes last: a reader that finds its manager finds the screens already built.
        var player = new Player(new Model(args[0]), new CardPile(Models(1)), Models(2));
        Alive.Add(new RunManager(new RunState(new List<Player> { player })));

        Console.WriteLine("ready");
        Thread.Sleep(Timeout.Infinite);
    }
}

internal class ModelId {
    public ModelId(string entry) { Entry = entry; }
    public string Entry { get; }
}

// One class serves cards, relics and characters: the reader only follows Id.Entry.
internal class Model {
    public Model(string id) { Id = new ModelId(id); }
    public ModelId Id { get; }
}

internal class CardPile {
    public CardPile(List<Model> cards) { _cards = cards; }
    public List<Model> _cards;
}

internal class Player {
    public Player(Model character, CardPile deck, List<Model> relics) {
        Character = character;
        Deck = deck;
        _relics = relics;
    }
    public CardPile Deck { get; }
    public List<Model> _relics;
    public Model Character { get; }
}

internal class RunState {
    public RunState(List<Player> players) { _players = players; }
    public List<Player> _players;
}

internal class RunManager {
    public RunManager(RunState state) { State = state; }
    public RunState State { get; }
}

internal class NOverlayStack {
    public List<object> _overlays = new();
}

internal class NRewardsScreen {
}

internal class NCardRewardSelectionScreen {
    public NCardRewardSelectionScreen(List<Model> cards) { _cards = cards; }
    public List<Model> _cards;
}

internal class CardCreationResult {
    public CardCreationResult(Model card) { Card = card; }
    public Model Card { get; }
}

internal class MerchantCardEntry {
    public MerchantCardEntry(CardCreationResult result) { CreationResult = result; }
    public CardCreationResult CreationResult { get; }
}

internal class NMerchantCard {
    public NMerchantCard(MerchantCardEntry entry) { _cardEntry = entry; }
    public MerchantCardEntry _cardEntry;
}
