/*
 * Starts a game-shaped process with chosen ids, waits for a snapshot carrying that process's pid,
 * and checks the fields the reader derives from it. The arguments are positional: character, deck,
 * relics, reward cards, merchant cards. An empty string leaves that list empty. The process is
 * killed before the assertions run, because the snapshot has already been taken.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Xunit;

// Each test starts its own stand-in for the game.
public class SnapshotTests : IClassFixture<ReaderFixture> {
    // Starts the stand-in and returns the first snapshot read from it, which must carry its pid.
    private static JsonElement SnapshotOfGame(params string[] args) {
        var standIn = Processes.StartStandIn(args);
        try {
            var snapshot = Processes.SnapshotOf(standIn);
            // If polling timed out without a pid, GetProperty throws here and the test fails.
            Assert.Equal(standIn.Id, snapshot.GetProperty("pid").GetInt32());
            return snapshot;
        } finally {
            Processes.Stop(standIn);
        }
    }

    private static string[] Strings(JsonElement snapshot, string name) =>
        snapshot.GetProperty(name).EnumerateArray().Select(e => e.GetString()!).ToArray();

    [Fact]
    public void ReadsCharacterDeckAndRelics() {
        var snapshot = SnapshotOfGame("CHARACTER.SILENT", "CARD.STRIKE,CARD.DEFEND,CARD.STRIKE,CARD.NEUTRALIZE", "RELIC.RING,RELIC.BAG");
        Assert.True(snapshot.GetProperty("ok").GetBoolean());
        // Only the part after the dot is kept, lowercased: "CHARACTER.SILENT" becomes "silent".
        Assert.Equal("silent", snapshot.GetProperty("character").GetString());
        // Order and duplicates in the deck are kept, so STRIKE appears twice.
        Assert.Equal(new[] { "CARD.STRIKE", "CARD.DEFEND", "CARD.STRIKE", "CARD.NEUTRALIZE" }, Strings(snapshot, "cards"));
        Assert.Equal(4, snapshot.GetProperty("deckSize").GetInt32());
        Assert.Equal(new[] { "RELIC.RING", "RELIC.BAG" }, Strings(snapshot, "relics"));
        Assert.Equal(2, snapshot.GetProperty("relicCount").GetInt32());
    }

    [Fact]
    public void ReadsOpenCardReward() {
        // The empty third argument leaves the relic list empty; the fourth opens a card reward.
        var snapshot = SnapshotOfGame("CHARACTER.DEFECT", "CARD.ZAP", "", "CARD.BALL_LIGHTNING,CARD.COLD_SNAP,CARD.CLAW");
        Assert.Equal(new[] { "CARD.BALL_LIGHTNING", "CARD.COLD_SNAP", "CARD.CLAW" }, Strings(snapshot, "rewardCards"));
        Assert.Equal(3, snapshot.GetProperty("rewardCardCount").GetInt32());
    }

    [Fact]
    public void ReadsMerchantCards() {
        // The empty reward keeps the overlays off the stack, so the three merchant cards make the
        // screen "merchant".
        var snapshot = SnapshotOfGame("CHARACTER.IRONCLAD", "CARD.BASH", "", "", "CARD.ANGER,CARD.CLASH,CARD.FLEX");
        Assert.Equal("merchant", snapshot.GetProperty("screen").GetString());
        Assert.Equal(new[] { "CARD.ANGER", "CARD.CLASH", "CARD.FLEX" }, Strings(snapshot, "merchantCards"));
    }

    [Fact]
    public void ListsOpenOverlays() {
        var standIn = Processes.StartStandIn("CHARACTER.REGENT", "CARD.STRIKE", "", "CARD.GLOW");
        try {
            // There is no polling here, so the first answer must already list both overlays, in
            // the order they were pushed.
            Assert.Equal((200, """["NRewardsScreen","NCardRewardSelectionScreen"]"""), Processes.Get("/debug/overlays"));
        } finally {
            Processes.Stop(standIn);
        }
    }

    [Fact]
    public void RewardDropsNonCardIdsAndKeepsFive() {
        // Of eight ids, IRONCLAD_CARD_POOL and EVENT.NEOW lack the CARD. prefix and are dropped,
        // leaving A through F. The cap of five then drops F.
        var snapshot = SnapshotOfGame("CHARACTER.SILENT", "CARD.STRIKE", "",
            "CARD.A,IRONCLAD_CARD_POOL,CARD.B,EVENT.NEOW,CARD.C,CARD.D,CARD.E,CARD.F");
        Assert.Equal(new[] { "CARD.A", "CARD.B", "CARD.C", "CARD.D", "CARD.E" }, Strings(snapshot, "rewardCards"));
        Assert.Equal(5, snapshot.GetProperty("rewardCardCount").GetInt32());
    }

    [Fact]
    public void FewerThanThreeMerchantCardsIsNoMerchantScreen() {
        // Two merchant cards fall below the minimum of three, so no screen is reported and the
        // list stays empty.
        var snapshot = SnapshotOfGame("CHARACTER.SILENT", "CARD.STRIKE", "", "", "CARD.ANGER,CARD.CLASH");
        Assert.Equal(JsonValueKind.Null, snapshot.GetProperty("screen").ValueKind);
        Assert.Empty(Strings(snapshot, "merchantCards"));
    }

    [Fact]
    public void OpenRewardWinsOverMerchantCards() {
        // Both a reward and three merchant cards are present. The reward is listed, and the
        // merchant side is reported as absent.
        var snapshot = SnapshotOfGame("CHARACTER.SILENT", "CARD.STRIKE", "", "CARD.GLOW", "CARD.ANGER,CARD.CLASH,CARD.FLEX");
        Assert.Equal(new[] { "CARD.GLOW" }, Strings(snapshot, "rewardCards"));
        Assert.Equal(JsonValueKind.Null, snapshot.GetProperty("screen").ValueKind);
        Assert.Empty(Strings(snapshot, "merchantCards"));
    }

    [Fact]
    public void EmptyDeckIsPlayerNotFound() {
        // An empty deck argument gives a player whose card list is empty.
        var standIn = Processes.StartStandIn("CHARACTER.SILENT", "", "RELIC.RING");
        try {
            var expected = """{"ok":false,"error":"Player not found (after retries)"}""";
            // Earlier answers may differ while the reader retries, so this polls for the exact
            // final text; on timeout the last answer shows up in the assert.
            Assert.Equal(expected, Processes.Snapshot(s => s.GetRawText() == expected).GetRawText());
        } finally {
            Processes.Stop(standIn);
        }
    }
}
