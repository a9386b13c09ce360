/*
 * Runs a loopback HTTP server that publishes a JSON snapshot of a running .NET process, read by
 * attaching to it with ClrMD and walking its managed heap. A background scan thread looks for the
 * process by name on every cycle and attaches without suspending it. It indexes objects by
 * type-name fragments in a single heap pass, then follows fields from a run manager to run states,
 * players, and each player's deck, relics and character, plus any reward or merchant cards on
 * screen. The payload is serialized into LatestJson under SnapshotLock. Most requests only copy
 * that string; the debug overlay route attaches by itself. An optional parent PID argument makes
 * the server exit once that process is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Diagnostics.Runtime;

internal static class Program {
    /// <summary>
    /// Bound to the loopback address only, so only local clients can reach it; the trailing slash
    /// is required by HttpListener prefixes.
    /// </summary>
    private const string ListenPrefix = "http://127.0.0.1:48722/";

    /// <summary>
    /// Compact output keeps each /snapshot reply small, since clients fetch it repeatedly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = false };
    /// <summary>
    /// Guards LatestJson between the scan thread, which replaces it, and the request thread, which
    /// reads it. Strings are immutable, so the lock only has to cover swapping the reference.
    /// </summary>
    private static readonly object SnapshotLock = new object();
    /// <summary>
    /// Holds the latest serialized snapshot or error. It starts with an ok=false message, so a
    /// /snapshot call made before the first scan finishes still gets valid JSON.
    /// </summary>
    private static string LatestJson = JsonSerializer.Serialize(new { ok = false, error = "Starting up..." }, JsonOpts);

    /// <summary>
    /// Returns 1 only when the listener cannot start. Otherwise the request loop never ends, and
    /// the process stops through the parent watcher's Environment.Exit or from outside.
    /// </summary>
    public static int Main(string[] args) {
        Console.WriteLine($"Sts2LiveReader server starting on {ListenPrefix}");

        // Watch parent process; exit when it dies
        if (args.Length > 0 && int.TryParse(args[0], out int parentPid)) {
            // Polls every 2 seconds. GetProcessById throws once no process has that id, and any
            // exception from it is taken as the parent being gone and exits with code 0.
            // IsBackground keeps this thread from holding the process open.
            new Thread(() => {
                while (true) {
                    Thread.Sleep(2000);
                    try {
                        Process.GetProcessById(parentPid).Dispose();
                    } catch {
                        Environment.Exit(0);
                    }
                }
            }) { IsBackground = true, Name = "ParentWatcher" }.Start();
        }

        // Start background scanner
        var scanThread = new Thread(ScanLoop) { IsBackground = true, Name = "STS2Scanner" };
        // Started before the listener, so scanning proceeds in parallel. If the listener then
        // fails and Main returns, this background thread ends with the process.
        scanThread.Start();

        // Start HTTP listener
        var listener = new HttpListener();
        listener.Prefixes.Add(ListenPrefix);
        try {
            listener.Start();
        } catch (Exception ex) {
            Console.WriteLine($"Failed to start HTTP listener: {ex.Message}");
            return 1;
        }

        Console.WriteLine("Sts2LiveReader server ready");

        // Requests are served one at a time on this thread, so a slow client or a /debug/overlays
        // call, which does a full heap attach here, delays every queued request. A failing request
        // is logged and the loop goes on.
        while (true) {
            try {
                var context = listener.GetContext();
                HandleRequest(context);
            } catch (Exception ex) {
                Console.WriteLine($"Request error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Each cycle attaches anew rather than keeping one DataTarget, so every snapshot reflects the
    /// heap at that moment. Each path through the loop waits about 500 ms before the next cycle.
    /// </summary>
    private static void ScanLoop() {
        while (true) {
            try {
                // Find game process by enumerating (no exe read → avoids access violations)
                Process? game = null;
                var allProcs = Process.GetProcesses();
                try {
                    foreach (var p in allProcs) {
                        // The first process whose name contains the fragment, ignoring case, is
                        // kept. Every other handle is disposed at once so handles don't pile up
                        // across cycles.
                        if (game == null && p.ProcessName.Contains("Slay", StringComparison.OrdinalIgnoreCase)) {
                            game = p;
                        } else {
                            p.Dispose();
                        }
                    }
                } catch {
                    // If enumeration throws partway through, every handle in the array is
                    // disposed, each in its own try, so one failure doesn't stop the rest.
                    foreach (var p in allProcs) { try { p.Dispose(); } catch {} }
                }
                if (game is null) {
                    lock (SnapshotLock) { LatestJson = JsonSerializer.Serialize(new { ok = false, error = "STS2 not running" }, JsonOpts); }
                    // This path sleeps here and skips the sleep at the end of the loop through
                    // continue, so the wait is 500 ms either way.
                    Thread.Sleep(500);
                    continue;
                }

                // Get PID and dispose Process to avoid handle conflicts with ClrMD
                int pid = game.Id;
                game.Dispose();

                // Scan custom structure and write to LatestJson
                DataTarget? dt = null;
                try {
                    // With suspend set to false the target keeps running while its heap is read,
                    // so objects can move or change mid-walk; the retry loop below absorbs such
                    // failures. ClrVersions[0] uses the first runtime found. If there is none, the
                    // exception reaches the outer catch and becomes the snapshot error.
                    dt = DataTarget.AttachToProcess(pid, suspend: false);
                    var clrInfo = dt.ClrVersions[0];
                    // Disposing the runtime unloads the debugging library, and each reload leaves pipes
                    // open; one more load of its file keeps it in memory between cycles.
                    foreach (var lib in clrInfo.DebuggingLibraries) {
                        if (File.Exists(lib.FileName)) NativeLibrary.TryLoad(lib.FileName, out _);
                    }
                    // The runtime is disposed at the end of the try block, before the finally
                    // disposes the DataTarget.
                    using var runtime = clrInfo.CreateRuntime();
                    var heap = runtime.Heap;
                    // Retry up to 5 times (~0.75s) in case of a transient heap walk failure
                    for (int attempt = 0; attempt < 5; attempt++) {
                        // Each attempt rebuilds the heap index from scratch. Attempts 0 to 3 sleep
                        // 150 ms after failing, and attempt 4 writes the failure instead. Four
                        // sleeps total 600 ms plus scan time. Only the last failReason is
                        // published, and an earlier success leaves the loop through break.
                        if (TryBuildPayload(heap, pid, out var payload, out var failReason)) {
                            lock (SnapshotLock) { LatestJson = JsonSerializer.Serialize(payload, JsonOpts); }
                            break;
                        }
                        if (attempt < 4) Thread.Sleep(150);
                        if (attempt == 4) lock (SnapshotLock) { LatestJson = JsonSerializer.Serialize(new { ok = false, error = failReason ?? "Player not found" }, JsonOpts); }
                    }
                } finally {
                    dt?.Dispose();
                    dt = null;
                    // Flush any pending finalizers before the next attach.
                    GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            } catch (Exception ex) {
                // Any exception here, such as a failed attach or a missing runtime, turns into the
                // published error message. The loop keeps going, so the next cycle can recover.
                lock (SnapshotLock) { LatestJson = JsonSerializer.Serialize(new { ok = false, error = ex.Message }, JsonOpts); }
            }

            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Every response is JSON with a wildcard CORS header, so browser pages from any origin can
    /// read it. Routing matches AbsolutePath exactly, so query strings are ignored and a trailing
    /// slash such as /snapshot/ gives 404.
    /// </summary>
    private static void HandleRequest(HttpListenerContext context) {
        var response = context.Response;
        response.ContentType = "application/json";
        response.AddHeader("Access-Control-Allow-Origin", "*");

        // CORS preflight requests get an empty 204 reply. Because the header above is already set,
        // the actual GET that follows is allowed.
        if (context.Request.HttpMethod == "OPTIONS") {
            response.StatusCode = 204;
            response.Close();
            return;
        }

        var path = context.Request.Url?.AbsolutePath ?? "";
        string json;
        if (path == "/snapshot") {
            // Only the reference is read under the lock, because serialization already happened on
            // the scan thread.
            lock (SnapshotLock) { json = LatestJson; }
        } else if (path == "/health") {
            json = """{"ok":true}""";
        } else if (path == "/debug/overlays") {
            // Attaches to the target synchronously on the request thread; see
            // DebugGetOverlayTypes.
            json = JsonSerializer.Serialize(DebugGetOverlayTypes(), JsonOpts);
        } else {
            response.StatusCode = 404;
            json = """{"ok":false,"error":"not found"}""";
        }

        var buffer = Encoding.UTF8.GetBytes(json);
        // Setting the length before writing sends the body with a fixed Content-Length rather than
        // chunked.
        response.ContentLength64 = buffer.Length;
        // Closing in finally releases the response even when the client has gone and the write throws.
        try {
            response.OutputStream.Write(buffer, 0, buffer.Length);
        } finally {
            response.Close();
        }
    }

    // One-pass heap index: RunManager, NOverlayStack, and NMerchantCard addresses,
    // reused by every query that needs one of these within a scan cycle.
    private class HeapIndex {
        /// <summary>
        /// Capped at 64 by BuildHeapIndex, in heap enumeration order. TryBuildPayload tries them in
        /// this order.
        /// </summary>
        public List<ulong> RunManagers = new();
        /// <summary>
        /// Not capped: every matching object is kept, and both reward checks walk all of them.
        /// </summary>
        public List<ulong> OverlayStacks = new();
        /// <summary>
        /// Capped at 64. ReadMerchantCardsFromIndex reads each one, in heap order.
        /// </summary>
        public List<ulong> MerchantCardNodes = new();
    }

    /// <summary>
    /// Does one EnumerateObjects pass and sorts objects by case-insensitive substring of their type
    /// name. The else-if chain puts an object in at most one list, testing RunManager first.
    /// Objects with no resolvable type are skipped.
    /// </summary>
    private static HeapIndex BuildHeapIndex(ClrHeap heap) {
        var idx = new HeapIndex();
        foreach (var obj in heap.EnumerateObjects()) {
            var typeName = heap.GetObjectType(obj)?.Name;
            if (typeName is null) continue;
            if (typeName.Contains("RunManager", StringComparison.OrdinalIgnoreCase) && idx.RunManagers.Count < 64)
                idx.RunManagers.Add(obj);
            else if (typeName.Contains("NOverlayStack", StringComparison.OrdinalIgnoreCase))
                idx.OverlayStacks.Add(obj);
            else if (typeName.Contains("NMerchantCard", StringComparison.OrdinalIgnoreCase) && idx.MerchantCardNodes.Count < 64)
                idx.MerchantCardNodes.Add(obj);
        }
        return idx;
    }

    /// <summary>
    /// Search order: each run manager, then its run states, players and deck. The first player
    /// whose deck yields at least one card produces the payload, so later players are never read. A
    /// reward overlay takes priority over merchant cards. Returns false with a reason so ScanLoop
    /// can retry and report.
    /// </summary>
    private static bool TryBuildPayload(ClrHeap heap, int processId, out object payload, out string? failReason) {
        payload = null!;
        failReason = null;

        var index = BuildHeapIndex(heap);

        if (index.RunManagers.Count == 0) {
            failReason = "RunManager not found";
            return false;
        }

        foreach (var rm in index.RunManagers) {
            // A fresh seen set per run manager keeps each walk independent; the walk starts at
            // depth 0 and stops beyond depth 8.
            var runStates = FindRunStates(heap, rm, new HashSet<ulong>(), 0);
            if (runStates.Count == 0) continue;

            foreach (var runState in runStates) {
                var players = GetPlayers(heap, runState);
                if (players.Count == 0) continue;

                foreach (var player in players) {
                    var deckPile = GetPlayerDeck(heap, player);
                    if (deckPile == 0) continue;

                    var cards = ReadCardPile(heap, deckPile);
                    if (cards.Count == 0) continue;

                    var relics = ReadPlayerRelics(heap, player);
                    var character = ReadPlayerCharacter(heap, player);

                    // Only evaluate reward/merchant states when the player object is valid.
                    var deckSet = new HashSet<string>(cards, StringComparer.Ordinal);
                    // Both reward checks reuse the overlay stacks from this cycle's index, so no
                    // further heap pass is made.
                    bool rewardActive = IsRewardScreenActiveFromIndex(heap, index.OverlayStacks);
                    var rewardCards = rewardActive
                        ? TryReadRewardCardsFromIndex(heap, index.OverlayStacks, deckSet)
                        : new List<string>();
                    if (rewardActive) {
                        // Both payload shapes carry the same property names, so clients always get
                        // the same keys. In this branch screen stays null and merchantCards is
                        // empty even when merchant nodes exist.
                        payload = new {
                            ok = true,
                            source = "manual_snapshot",
                            pid = processId,
                            character = character,
                            deckSize = cards.Count,
                            relicCount = relics.Count,
                            rewardCardCount = rewardCards.Count,
                            screen = (string?)null,
                            cards = cards,
                            relics = relics,
                            rewardCards = rewardCards,
                            merchantCards = new List<string>()
                        };
                        return true;
                    }

                    // Merchant cards are read only when no reward overlay is active.
                    var merchantCards = ReadMerchantCardsFromIndex(heap, index.MerchantCardNodes);
                    payload = new {
                        ok = true,
                        source = "manual_snapshot",
                        pid = processId,
                        character = character,
                        deckSize = cards.Count,
                        relicCount = relics.Count,
                        rewardCardCount = 0,
                        screen = merchantCards.Count >= 3 ? "merchant" : null,
                        cards = cards,
                        relics = relics,
                        rewardCards = new List<string>(),
                        merchantCards = merchantCards.Count >= 3 ? merchantCards : new List<string>()
                    };
                    return true;
                }
            }
        }

        // Reached when run managers exist but none leads to a player whose deck gives at least one
        // card.
        failReason = "Player not found (after retries)";
        return false;
    }

    // Index-backed reward detection: walks only already-known NOverlayStack objects,
    // no extra heap enumeration.
    private static bool IsRewardScreenActiveFromIndex(ClrHeap heap, List<ulong> overlayStacks) {
        // Returns true at the first overlay item whose type name contains either screen fragment.
        // A stack that lacks the field, or whose reads throw, is skipped.
        foreach (var addr in overlayStacks) {
            var type = heap.GetObjectType(addr);
            var field = type?.Fields.FirstOrDefault(f =>
                f.Name.Equals("_overlays", StringComparison.OrdinalIgnoreCase) &&
                f.IsObjectReference);
            if (field == null) continue;
            try {
                var overlaysObj = field.ReadObject(addr);
                if (!overlaysObj.IsValid || overlaysObj.IsNull) continue;
                if (!TryEnumerateCollectionObjectRefs(heap, overlaysObj.Address, out var items)) continue;
                foreach (var item in items) {
                    var itemTypeName = heap.GetObjectType(item)?.Name ?? "";
                    if (itemTypeName.Contains("NCardRewardSelectionScreen", StringComparison.OrdinalIgnoreCase) ||
                        itemTypeName.Contains("NRewardsScreen",             StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            } catch { }
        }
        return false;
    }

    // Index-backed reward card read: same logic as TryReadRewardCardsFromOverlayStack but
    // starts from known NOverlayStack addresses instead of rescanning the whole heap.
    private static List<string> TryReadRewardCardsFromIndex(ClrHeap heap, List<ulong> overlayStacks, HashSet<string> deckSet) {
        foreach (var addr in overlayStacks) {
            var type = heap.GetObjectType(addr);
            var field = type?.Fields.FirstOrDefault(f =>
                f.Name.Equals("_overlays", StringComparison.OrdinalIgnoreCase) &&
                f.IsObjectReference);
            if (field == null) continue;
            try {
                var overlaysObj = field.ReadObject(addr);
                if (!overlaysObj.IsValid || overlaysObj.IsNull) continue;
                if (!TryEnumerateCollectionObjectRefs(heap, overlaysObj.Address, out var items)) continue;
                foreach (var item in items) {
                    var itemTypeName = heap.GetObjectType(item)?.Name ?? "";
                    // Only NCardRewardSelectionScreen items are searched. With just an
                    // NRewardsScreen open, rewardActive is true but this returns an empty list,
                    // and the payload reports zero reward cards.
                    if (!itemTypeName.Contains("NCardRewardSelectionScreen", StringComparison.OrdinalIgnoreCase)) continue;
                    // Extraction stops at 12 ids. After the filter and Distinct, at most 5 remain,
                    // in the order the walk found them.
                    var candidates = ExtractCardIdsFromObject(heap, item)
                        .Where(IsLikelyRewardCardId)
                        .Distinct(StringComparer.Ordinal)
                        .Take(5)
                        .ToList();
                    // The first selection screen that gives any candidate wins, and later stacks
                    // are not examined.
                    if (candidates.Count > 0) return candidates;
                }
            } catch { }
        }
        return new List<string>();
    }

    // Index-backed merchant card read: walks only already-known NMerchantCard nodes.
    private static List<string> ReadMerchantCardsFromIndex(ClrHeap heap, List<ulong> merchantNodes) {
        var ids = new List<string>();
        foreach (var addr in merchantNodes) {
            var cardEntry = TryReadObjectFieldAddress(heap, addr,
                "_cardEntry", "<_cardEntry>k__BackingField", "cardEntry");
            if (cardEntry == 0) continue;
            var creationResult = TryReadObjectFieldAddress(heap, cardEntry,
                "<CreationResult>k__BackingField", "CreationResult", "_creationResult");
            if (creationResult == 0) continue;
            var cardModel = TryReadObjectFieldAddress(heap, creationResult,
                "<Card>k__BackingField", "Card", "_card");
            string? id = null;
            if (cardModel != 0) {
                id = TryReadModelEntryString(heap, cardModel);
            } else {
                // With no card model, a shallow walk of the creation result takes the first id
                // that passes the reward filter.
                id = ExtractCardIdsFromObject(heap, creationResult)
                    .FirstOrDefault(IsLikelyRewardCardId);
            }
            if (!string.IsNullOrWhiteSpace(id) && IsLikelyRewardCardId(id))
                ids.Add(id);
        }
        // Duplicates are removed keeping first occurrence, then at most 7 ids are returned in heap
        // order.
        return ids.Distinct(StringComparer.Ordinal).Take(7).ToList();
    }

    /// <summary>
    /// Scans the whole heap and stops as soon as maxResults matches are found, so later matches in
    /// heap order are never seen.
    /// </summary>
    private static List<ulong> FindAll(ClrHeap heap, string name, int maxResults = 32) {
        var results = new List<ulong>();
        foreach (var obj in heap.EnumerateObjects()) {
            var typeName = heap.GetObjectType(obj)?.Name;
            if (typeName != null && typeName.Contains(name, StringComparison.OrdinalIgnoreCase)) {
                results.Add(obj);
                if (results.Count >= maxResults) break;
            }
        }
        return results;
    }

    /// <summary>
    /// A depth-first walk over object-reference fields. Only fields whose runtime type name passes
    /// ShouldFollow are entered, and the seen set stops cycles. A RunState can be added both from
    /// its parent's field and from its own visit, so Distinct at the end removes repeats.
    /// </summary>
    private static List<ulong> FindRunStates(ClrHeap heap, ulong addr, HashSet<ulong> seen, int depth) {
        var results = new List<ulong>();
        void Walk(ulong current, int currentDepth) {
            // Zero addresses, depths past 8, and already-visited objects stop the walk. The
            // seen.Add call also records the visit.
            if (current == 0 || currentDepth > 8 || !seen.Add(current)) return;
            var objType = heap.GetObjectType(current);
            if (objType == null) return;
            if (objType.Name?.Contains("RunState", StringComparison.OrdinalIgnoreCase) == true)
                results.Add(current);
            // Use structured ClrInstanceField enumeration — reads actual field slots, not all members
            foreach (var field in objType.Fields) {
                if (!field.IsObjectReference) continue;
                try {
                    var val = field.ReadObject(current);
                    if (!val.IsValid || val.IsNull) continue;
                    ulong fieldAddr = val.Address;
                    string typeName = val.Type?.Name ?? "";
                    if (typeName.Contains("RunState", StringComparison.OrdinalIgnoreCase)) results.Add(fieldAddr);
                    if (ShouldFollow(typeName)) Walk(fieldAddr, currentDepth + 1);
                } catch { }
            }
        }
        Walk(addr, depth);
        return results.Where(x => x != 0).Distinct().ToList();
    }

    /// <summary>
    /// Reads collections from fields whose names contain "players". Each collection returns at most
    /// 32 entries when it is an array or a list without a usable size. Items are kept if their type
    /// name contains Player or Hero or they have a deck-like field.
    /// </summary>
    private static List<ulong> GetPlayers(ClrHeap heap, ulong runState) {
        var results = new List<ulong>();
        var type = heap.GetObjectType(runState);
        if (type == null) return results;

        // Only named "players" fields — avoids following random object refs.
        foreach (var field in type.Fields.Where(f =>
            f.IsObjectReference && f.Name.Contains("players", StringComparison.OrdinalIgnoreCase)).ToList()) {
            try {
                var arrayObj = field.ReadObject(runState);
                if (!arrayObj.IsValid || arrayObj.IsNull) continue;
                if (!TryEnumerateCollectionObjectRefs(heap, arrayObj.Address, out var items)) continue;
                foreach (var item in items) {
                    if (item == 0) continue;
                    var itemType = heap.GetObjectType(item);
                    string typeName = itemType?.Name ?? "";
                    // Accept anything that looks like a player or has a Deck field
                    if (typeName.Contains("Player", StringComparison.OrdinalIgnoreCase) ||
                        typeName.Contains("Hero",   StringComparison.OrdinalIgnoreCase) ||
                        HasDeckField(itemType))
                        results.Add(item);
                }
            } catch { }
        }

        // No full-heap fallback: if the named "players" field didn't give us anything,
        // we simply return empty and let the caller retry.
        return results.Where(x => x != 0).Distinct().ToList();
    }

    /// <summary>
    /// The last test already covers the first two, so in effect any field whose name contains
    /// "Deck", ignoring case and whether it is a reference, makes the type match.
    /// </summary>
    private static bool HasDeckField(ClrType? type) {
        if (type == null) return false;
        return type.Fields.Any(f =>
            f.Name.Contains("<Deck>", StringComparison.OrdinalIgnoreCase) || // auto-property backing: <Deck>k__BackingField
            f.Name.Equals("_deck", StringComparison.OrdinalIgnoreCase) ||    // bare field name
            f.Name.Contains("Deck", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Picks the first object-reference field, in the type's field order, whose name contains Deck.
    /// Returns 0 when there is no such field, the field is null, or the read fails; TryBuildPayload
    /// skips that player.
    /// </summary>
    private static ulong GetPlayerDeck(ClrHeap heap, ulong player) {
        var type = heap.GetObjectType(player);
        if (type == null) return 0;

        var field = type.Fields.FirstOrDefault(f =>
            f.IsObjectReference &&
            (f.Name.Contains("<Deck>", StringComparison.OrdinalIgnoreCase) ||
             f.Name.Equals("_deck", StringComparison.OrdinalIgnoreCase) ||
             f.Name.Contains("Deck", StringComparison.OrdinalIgnoreCase)));
        if (field == null) return 0;

        try {
            var deck = field.ReadObject(player);
            return deck.IsValid && !deck.IsNull ? deck.Address : 0;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Treats the pile's first reference field whose declared type name contains "List" as a
    /// List&lt;T&gt; and reads its _size and _items directly. For example, _size 10 with a 16-slot
    /// _items array reads slots 0 to 9. A card without an Id entry string is listed by its short
    /// type name.
    /// </summary>
    private static List<string> ReadCardPile(ClrHeap heap, ulong pile) {
        var pileType = heap.GetObjectType(pile);
        if (pileType == null) return new List<string>();

        var backingField = pileType.Fields.FirstOrDefault(f =>
            f.IsObjectReference &&
            (f.Type?.Name?.Contains("List", StringComparison.OrdinalIgnoreCase) ?? false));
        if (backingField == null) return new List<string>();

        var backingObj = backingField.ReadObject(pile);
        if (!backingObj.IsValid || backingObj.IsNull) return new List<string>();

        var listType = heap.GetObjectType(backingObj.Address);
        if (listType == null) return new List<string>();

        // Read _size (int) and _items array
        var sizeField  = listType.Fields.FirstOrDefault(f => f.Name == "_size");
        var itemsField = listType.Fields.FirstOrDefault(f => f.Name == "_items");
        if (sizeField == null || itemsField == null) return new List<string>();

        int count;
        try { count = sizeField.Read<int>(backingObj.Address); }
        catch { return new List<string>(); }

        var arrayObj = itemsField.ReadObject(backingObj.Address);
        if (!arrayObj.IsValid || arrayObj.IsNull || !arrayObj.IsArray) return new List<string>();

        var array = arrayObj.AsArray();

        var results = new List<string>();
        // Bounded by both the live count and the array length, so a stale or corrupt _size can't
        // index past the array.
        for (int i = 0; i < count && i < array.Length; i++) {
            var itemObj = array.GetObjectValue(i);
            if (!itemObj.IsValid || itemObj.IsNull) continue;
            var id = TryReadModelEntryString(heap, itemObj.Address);
            results.Add(string.IsNullOrWhiteSpace(id) ? FallbackTypeName(itemObj.Type?.Name) : id);
        }
        return results;
    }

    /// <summary>
    /// Only a field named exactly _relics is used. Unlike the deck, there is no name fallback, so a
    /// type without it yields no relics, though the payload is still built.
    /// </summary>
    private static List<string> ReadPlayerRelics(ClrHeap heap, ulong player) {
        var playerType = heap.GetObjectType(player);
        if (playerType == null) return new List<string>();
        // _relics is List<RelicModel> → ReadObject yields the List<T> object.
        // List<T>._items is T[] directly (no element wrapper), so each RelicModel
        // is read with TryReadModelEntryString.
        var relicsField = playerType.Fields.FirstOrDefault(f => f.Name == "_relics");
        if (relicsField == null) return new List<string>();
        var relicsList = relicsField.ReadObject(player);
        if (!relicsList.IsValid || relicsList.IsNull) return new List<string>();

        var listType = heap.GetObjectType(relicsList.Address);
        if (listType == null) return new List<string>();
        var sizeField  = listType.Fields.FirstOrDefault(f => f.Name == "_size");
        var itemsField = listType.Fields.FirstOrDefault(f => f.Name == "_items");
        if (sizeField == null || itemsField == null) return new List<string>();

        int count;
        try { count = sizeField.Read<int>(relicsList.Address); }
        catch { return new List<string>(); }

        var arrayObj = itemsField.ReadObject(relicsList.Address);
        if (!arrayObj.IsValid || arrayObj.IsNull || !arrayObj.IsArray) return new List<string>();
        var array = arrayObj.AsArray();

        var results = new List<string>();
        for (int i = 0; i < count && i < array.Length; i++) {
            var itemObj = array.GetObjectValue(i);
            if (!itemObj.IsValid || itemObj.IsNull) continue;
            var id = TryReadModelEntryString(heap, itemObj.Address);
            results.Add(string.IsNullOrWhiteSpace(id) ? FallbackTypeName(itemObj.Type?.Name) : id);
        }
        return results;
    }

    /// <summary>
    /// Tries three sources in order: the player's own Id entry, then reference fields whose names
    /// hint at a character, class, hero or template, checking each one's entry string and then its
    /// type name, and finally the player type name. The first value that normalizes wins; null
    /// means none matched.
    /// </summary>
    private static string? ReadPlayerCharacter(ClrHeap heap, ulong player) {
        var playerType = heap.GetObjectType(player);
        if (playerType == null) return null;

        // Prefer canonical Id/Entry string from Player object itself.
        var direct = NormalizeCharacterId(TryReadModelEntryString(heap, player));
        if (direct != null) return direct;

        // Look for character/class/hero-like object references and read their Entry string.
        foreach (var field in playerType.Fields.Where(f => f.IsObjectReference)) {
            var fieldName = field.Name ?? "";
            if (!(fieldName.Contains("Character", StringComparison.OrdinalIgnoreCase) ||
                  fieldName.Contains("Class", StringComparison.OrdinalIgnoreCase) ||
                  fieldName.Contains("Hero", StringComparison.OrdinalIgnoreCase) ||
                  fieldName.Contains("Template", StringComparison.OrdinalIgnoreCase)))
                continue;

            try {
                var value = field.ReadObject(player);
                if (!value.IsValid || value.IsNull) continue;

                var normalized =
                    NormalizeCharacterId(TryReadModelEntryString(heap, value.Address)) ??
                    NormalizeCharacterId(value.Type?.Name);

                if (normalized != null) return normalized;
            } catch { }
        }

        // Final fallback: player type name itself.
        return NormalizeCharacterId(playerType.Name);
    }

    /// <summary>
    /// Maps any text containing a known character name to a fixed lowercase id. Checks run in
    /// order, so the first fragment found wins. For example, "IroncladCharacter" gives "ironclad",
    /// and text matching none gives null.
    /// </summary>
    private static string? NormalizeCharacterId(string? raw) {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string s = raw.Trim();
        if (s.Contains("Silent", StringComparison.OrdinalIgnoreCase)) return "silent";
        if (s.Contains("Ironclad", StringComparison.OrdinalIgnoreCase)) return "ironclad";
        if (s.Contains("Defect", StringComparison.OrdinalIgnoreCase)) return "defect";
        if (s.Contains("Regent", StringComparison.OrdinalIgnoreCase)) return "regent";
        if (s.Contains("Necrobinder", StringComparison.OrdinalIgnoreCase)) return "necrobinder";
        return null;
    }

    /// <summary>
    /// Lists the type name of every item in every NOverlayStack's _overlays collection, to show
    /// which overlays exist. It does its own process search and attach on the request thread. Every
    /// error is swallowed, so a partial or empty list is returned instead of an error response.
    /// </summary>
    private static List<string> DebugGetOverlayTypes() {
        var results = new List<string>();
        try {
            Process? game = null;
            foreach (var proc in Process.GetProcesses()) {
                if (game == null && proc.ProcessName.Contains("Slay", StringComparison.OrdinalIgnoreCase))
                    game = proc;
                else proc.Dispose();
            }
            if (game == null) return results;
            int pid = game.Id;
            game.Dispose();

            using var dt = DataTarget.AttachToProcess(pid, suspend: false);
            // The runtime is declared after dt, so it is disposed first when the try block ends.
            using var runtime = dt.ClrVersions[0].CreateRuntime();
            var heap = runtime.Heap;

            foreach (var obj in heap.EnumerateObjects()) {
                var type = heap.GetObjectType(obj);
                string typeName = type?.Name ?? "";
                if (!typeName.Contains("NOverlayStack", StringComparison.OrdinalIgnoreCase))
                    continue;
                var field = type?.Fields.FirstOrDefault(f =>
                    f.Name.Equals("_overlays", StringComparison.OrdinalIgnoreCase) &&
                    f.IsObjectReference);
                if (field == null) continue;
                try {
                    var overlaysObj = field.ReadObject(obj);
                    if (!overlaysObj.IsValid || overlaysObj.IsNull) continue;
                    if (!TryEnumerateCollectionObjectRefs(heap, overlaysObj.Address, out var items)) continue;
                    foreach (var item in items) {
                        var itemType = heap.GetObjectType(item);
                        results.Add(itemType?.Name ?? "unknown");
                    }
                } catch { }
            }
        } catch { }
        // The using scope of dt and runtime is the try block, so both are already disposed when these
        // collections run; they run on the error path too.
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        return results;
    }

    // Detects actual reward card screens (NCardRewardSelectionScreen / NRewardsScreen).
    private static bool IsRewardScreenActive(ClrHeap heap) {
        foreach (var obj in heap.EnumerateObjects()) {
            var type = heap.GetObjectType(obj);
            string typeName = type?.Name ?? "";
            if (!typeName.Contains("NOverlayStack", StringComparison.OrdinalIgnoreCase))
                continue;
            var field = type?.Fields.FirstOrDefault(f =>
                f.Name.Equals("_overlays", StringComparison.OrdinalIgnoreCase) &&
                f.IsObjectReference);
            if (field == null) continue;
            try {
                var overlaysObj = field.ReadObject(obj);
                if (!overlaysObj.IsValid || overlaysObj.IsNull) continue;
                if (!TryEnumerateCollectionObjectRefs(heap, overlaysObj.Address, out var items)) continue;
                foreach (var item in items) {
                    var itemType = heap.GetObjectType(item);
                    string itemTypeName = itemType?.Name ?? "";
                    if (itemTypeName.Contains("NCardRewardSelectionScreen", StringComparison.OrdinalIgnoreCase) ||
                        itemTypeName.Contains("NRewardsScreen", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            } catch { }
        }
        return false;
    }

    /// <summary>
    /// Like the reward check, but matches overlay items whose type names contain Merchant or Shop,
    /// ignoring case.
    /// </summary>
    private static bool IsMerchantScreenActive(ClrHeap heap) {
        foreach (var obj in heap.EnumerateObjects()) {
            var type = heap.GetObjectType(obj);
            string typeName = type?.Name ?? "";
            if (!typeName.Contains("NOverlayStack", StringComparison.OrdinalIgnoreCase))
                continue;
            var field = type?.Fields.FirstOrDefault(f =>
                f.Name.Equals("_overlays", StringComparison.OrdinalIgnoreCase) &&
                f.IsObjectReference);
            if (field == null) continue;
            try {
                var overlaysObj = field.ReadObject(obj);
                if (!overlaysObj.IsValid || overlaysObj.IsNull) continue;
                if (!TryEnumerateCollectionObjectRefs(heap, overlaysObj.Address, out var items)) continue;
                foreach (var item in items) {
                    var itemType = heap.GetObjectType(item);
                    string itemTypeName = itemType?.Name ?? "";
                    if (itemTypeName.Contains("Merchant", StringComparison.OrdinalIgnoreCase) ||
                        itemTypeName.Contains("Shop", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            } catch { }
        }
        return false;
    }

    /// <summary>
    /// Follows the same chain as ReadMerchantCardsFromIndex but finds up to 64 nodes with its own
    /// FindAll heap pass.
    /// </summary>
    private static List<string> TryReadMerchantCards(ClrHeap heap) {
        var ids = new List<string>();
        var merchantNodes = FindAll(heap, "NMerchantCard", 64);
        foreach (var addr in merchantNodes) {
            // NMerchantCard has a _cardEntry object holding id metadata.
            var cardEntry = TryReadObjectFieldAddress(heap, addr, "_cardEntry", "<_cardEntry>k__BackingField", "cardEntry");
            if (cardEntry == 0) continue;

            // The card entry has a CreationResult, whose Card holds the id.
            var creationResult = TryReadObjectFieldAddress(heap, cardEntry, "<CreationResult>k__BackingField", "CreationResult", "_creationResult");
            if (creationResult == 0) continue;

            var cardModel = TryReadObjectFieldAddress(heap, creationResult, "<Card>k__BackingField", "Card", "_card");
            string? id = null;
            if (cardModel != 0) {
                id = TryReadModelEntryString(heap, cardModel);
            } else {
                // Fallback: walk creation result shallowly and extract a likely root card id.
                id = ExtractCardIdsFromObject(heap, creationResult).FirstOrDefault(IsLikelyRewardCardId);
            }

            if (!string.IsNullOrWhiteSpace(id) && IsLikelyRewardCardId(id))
                ids.Add(id);
        }
        return ids.Distinct(StringComparer.Ordinal).Take(7).ToList();
    }

    /// <summary>
    /// A whole-heap counterpart of TryReadRewardCardsFromIndex with the same filtering and limit of
    /// 5.
    /// </summary>
    private static List<string> TryReadRewardCardsFromOverlayStack(ClrHeap heap, HashSet<string> deckSet) {
        // Reward screens: NCardRewardSelectionScreen inside NOverlayStack._overlays
        foreach (var obj in heap.EnumerateObjects()) {
            var type = heap.GetObjectType(obj);
            string typeName = type?.Name ?? "";
            if (!typeName.Contains("NOverlayStack", StringComparison.OrdinalIgnoreCase)) continue;
            var field = type?.Fields.FirstOrDefault(f =>
                f.Name.Equals("_overlays", StringComparison.OrdinalIgnoreCase) &&
                f.IsObjectReference);
            if (field == null) continue;
            try {
                var overlaysObj = field.ReadObject(obj);
                if (!overlaysObj.IsValid || overlaysObj.IsNull) continue;
                if (!TryEnumerateCollectionObjectRefs(heap, overlaysObj.Address, out var items)) continue;
                foreach (var item in items) {
                    var itemType = heap.GetObjectType(item);
                    string itemTypeName = itemType?.Name ?? "";
                    if (!itemTypeName.Contains("NCardRewardSelectionScreen", StringComparison.OrdinalIgnoreCase)) continue;
                    var candidates = ExtractCardIdsFromObject(heap, item)
                        .Where(IsLikelyRewardCardId)
                        .Distinct(StringComparer.Ordinal)
                        .Take(5)
                        .ToList();
                    if (candidates.Count > 0) return candidates;
                }
            } catch { }
        }
        return new List<string>();
    }

    /// <summary>
    /// A denylist filter applied to every id. For example, "STRIKE_IRONCLAD" passes, because
    /// character names are rejected only on exact equality, while "SILENT_CARD_POOL" is already
    /// rejected by the _POOL suffix rule. Anything not denied counts as a card id.
    /// </summary>
    private static bool IsLikelyRewardCardId(string id) {
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (id.Contains("EVENT", StringComparison.OrdinalIgnoreCase) ||
            id.Contains("ENCOUNTER", StringComparison.OrdinalIgnoreCase) ||
            id.Contains("MERCHANT", StringComparison.OrdinalIgnoreCase) ||
            id.Contains("SHOP", StringComparison.OrdinalIgnoreCase))
            return false;
        if (id.EndsWith("_POOL", StringComparison.OrdinalIgnoreCase))
            return false;
        if (id.Equals("UNDERDOCKS", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("HIVE", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("GLORY", StringComparison.OrdinalIgnoreCase))
            return false;
        if (id.Equals("IRONCLAD_CARD_POOL", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("SILENT_CARD_POOL", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("DEFECT_CARD_POOL", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("COLORLESS_CARD_POOL", StringComparison.OrdinalIgnoreCase))
            return false;
        if (id.Equals("SILENT", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("IRONCLAD", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("DEFECT", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("REGENT", StringComparison.OrdinalIgnoreCase) ||
            id.Equals("NECROBINDER", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>
    /// Walks depth-first from the object down to depth 4, collecting Id entry strings in discovery
    /// order with no duplicates. It stops once maxIds (12 by default) is reached. At each object it
    /// enumerates collection items before fields and looks at only the first 24 fields of a type.
    /// </summary>
    private static List<string> ExtractCardIdsFromObject(ClrHeap heap, ulong objectAddr, int maxIds = 12) {
        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<ulong>();

        void Walk(ulong addr, int depth) {
            if (addr == 0 || depth > 4 || !visited.Add(addr) || results.Count >= maxIds)
                return;

            var type = heap.GetObjectType(addr);
            if (type == null) return;

            var id = TryReadModelEntryString(heap, addr);
            if (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
                results.Add(id);

            // Going into collection items first lets card lists on a screen be found before the
            // walk spends its id budget on other fields.
            if (TryEnumerateCollectionObjectRefs(heap, addr, out var arrayItems)) {
                foreach (var item in arrayItems) {
                    if (results.Count >= maxIds) break;
                    Walk(item, depth + 1);
                }
            }

            foreach (var field in type.Fields.Take(24)) {
                if (!field.IsObjectReference) continue;
                try {
                    var child = field.ReadObject(addr);
                    if (!child.IsValid || child.IsNull) continue;
                    Walk(child.Address, depth + 1);
                } catch { }
            }
        }

        Walk(objectAddr, 0);
        return results;
    }

    /// <summary>
    /// Handles raw arrays, up to 32 elements, and types with an _items array field, meaning
    /// List&lt;T&gt;-shaped objects. It returns false when nothing non-null is found, so callers
    /// treat an empty collection the same as an unreadable one.
    /// </summary>
    private static bool TryEnumerateCollectionObjectRefs(ClrHeap heap, ulong addr, out List<ulong> itemAddrs) {
        itemAddrs = new List<ulong>();
        var type = heap.GetObjectType(addr);
        if (type == null) return false;

        // Direct array root (ClrType.IsArray).
        if (type.IsArray) {
            try {
                var obj = heap.GetObject(addr);
                if (!obj.IsArray) return false;
                var array = obj.AsArray();
                for (int i = 0; i < array.Length && i < 32; i++) {
                    var item = array.GetObjectValue(i);
                    if (item.IsValid && !item.IsNull)
                        itemAddrs.Add(item.Address);
                }
                return itemAddrs.Count > 0;
            } catch { return false; }
        }

        // C# List<T> wrapper: { _items: T[], _size: int }
        var itemsField = type.Fields.FirstOrDefault(f => f.Name == "_items" && f.IsObjectReference);
        if (itemsField != null) {
            try {
                var itemsRef = itemsField.ReadObject(addr);
                if (!itemsRef.IsValid || itemsRef.IsNull) return false;
                var arrType = heap.GetObjectType(itemsRef.Address);
                if (arrType == null || !arrType.IsArray) return false;

                int count = 0;
                var sizeField = type.Fields.FirstOrDefault(f => f.Name == "_size");
                if (sizeField != null) {
                    try { count = sizeField.Read<int>(addr); } catch { count = 0; }
                }

                var array = heap.GetObject(itemsRef.Address);
                if (!array.IsArray) return false;
                var itemsArray = array.AsArray();
                // With a readable positive _size, that many slots are read, capped by the array
                // length; for example, _size 3 with 8 slots reads 3. A zero or unreadable _size
                // reads up to 32 slots, and null slots are skipped.
                int limit = count > 0 ? Math.Min(count, itemsArray.Length) : Math.Min(itemsArray.Length, 32);
                for (int i = 0; i < limit; i++) {
                    var item = itemsArray.GetObjectValue(i);
                    if (item.IsValid && !item.IsNull)
                        itemAddrs.Add(item.Address);
                }
                return itemAddrs.Count > 0;
            } catch { return false; }
        }
        return false;
    }

    /// <summary>
    /// Tries the candidate names in the order given, comparing each exactly but ignoring case, and
    /// returns the first non-null reference. Returns 0 when the type is unknown or none of the
    /// names gives an object; callers use 0 to stop the chain.
    /// </summary>
    private static ulong TryReadObjectFieldAddress(ClrHeap heap, ulong objectAddr, params string[] candidateFieldNames) {
        var type = heap.GetObjectType(objectAddr);
        if (type == null) return 0;

        foreach (var fieldName in candidateFieldNames) {
            var field = type.Fields.FirstOrDefault(f =>
                f.IsObjectReference && f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null) continue;
            try {
                var value = field.ReadObject(objectAddr);
                if (value.IsValid && !value.IsNull)
                    return value.Address;
            } catch { }
        }
        return 0;
    }

    /// <summary>
    /// Resolves the id in two hops: the model's &lt;Id&gt; backing field holds an id object, and
    /// that object's &lt;Entry&gt; backing field holds the string, read up to 4096 characters.
    /// Whitespace-only strings count as missing. Every failure returns null and none of its own
    /// exceptions escape, so callers can use it as a probe.
    /// </summary>
    private static string? TryReadModelEntryString(ClrHeap heap, ulong objectAddr) {
        var type = heap.GetObjectType(objectAddr);
        if (type == null) return null;

        // Models expose their id object through <Id>k__BackingField, whose Entry holds the string.
        var idField = type.Fields.FirstOrDefault(f =>
            f.Name.Contains("<Id>k__BackingField", StringComparison.OrdinalIgnoreCase));
        if (idField == null || !idField.IsObjectReference) return null;

        try {
            var idObj = idField.ReadObject(objectAddr);
            if (!idObj.IsValid || idObj.IsNull) return null;

            ulong idAddr = idObj.Address;
            var idType = idObj.Type ?? heap.GetObjectType(idAddr);
            if (idType == null) return null;

            var entryField = idType.Fields.FirstOrDefault(f =>
                f.Name.Contains("<Entry>k__BackingField", StringComparison.OrdinalIgnoreCase));
            if (entryField == null || !entryField.IsObjectReference) return null;

            var entryObj = entryField.ReadObject(idAddr);
            if (!entryObj.IsValid || entryObj.IsNull) return null;

            // Prefer direct string decode when object handle is System.String.
            if ((entryObj.Type?.Name ?? "") == "System.String") {
                try {
                    var s = entryObj.AsString(4096);
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                } catch { }
            }

            // A second attempt re-resolves the entry's type from the heap by address in case the
            // first decode was unavailable or failed.
            ulong entryAddr = entryObj.Address;
            var entryType = entryObj.Type ?? heap.GetObjectType(entryAddr);
            if (entryType?.Name == "System.String") {
                try {
                    var s = heap.GetObject(entryAddr).AsString(4096);
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                } catch { }
            }
        } catch { }

        return null;
    }

    /// <summary>
    /// Keeps the text after the last dot, so "A.B.StrikeCard" becomes "StrikeCard"; a name with no
    /// dot is returned as it is, and null or blank becomes "unknown".
    /// </summary>
    private static string FallbackTypeName(string? fullTypeName) {
        if (string.IsNullOrWhiteSpace(fullTypeName)) return "unknown";
        if (!fullTypeName.Contains('.')) return fullTypeName;
        var parts = fullTypeName.Split('.');
        return parts.Last();
    }


    /// <summary>
    /// A substring allowlist deciding which fields FindRunStates descends into. "RunState" matches
    /// both Run and State, so run states found in fields are also walked.
    /// </summary>
    private static bool ShouldFollow(string name) =>
        name.Contains("Run", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("State", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Player", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Manager", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Synchronizer", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Tracker", StringComparison.OrdinalIgnoreCase);
}
