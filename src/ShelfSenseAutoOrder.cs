/*
 * A BepInEx plugin that, on the host, automatically adds empty products to the in-game manager's
 * shopping list and buys them, while keeping a configured amount of money in reserve. Update
 * checks every frame that a store is loaded and that this side is the Mirror server, then runs a
 * scan over the available product ids, one id per frame, through ScanBatch. When the scan is done,
 * FinishScan checks the choices again against current funds and places the order. ObserveUnlocks
 * builds a baseline of starting products and records the day each product was first seen, and
 * saves both to the BepInEx config. OnGUI draws the F7 settings window and a short on-screen list
 * of ordered products that scrolls itself.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShelfSenseAutoOrder
{
    /// <summary>
    /// The plugin has no public API; everything runs from Unity callbacks and the F7/F8 keys.
    /// </summary>
    [BepInPlugin("com.shelfsense.supermarkettogether.autoorder", "ShelfSense Auto Order", "1.4.2")]
    public sealed class ShelfSenseAutoOrder : BaseUnityPlugin
    {
        /// <summary>
        /// Reserve that ordering must leave untouched; both the pre-scan check and the budget in
        /// ScanBatch and FinishScan subtract it from game funds.
        /// </summary>
        private ConfigEntry<float> moneyFloor;
        private ConfigEntry<float> scanInterval;
        private ConfigEntry<bool> includeNew;
        private ConfigEntry<int> newDelay;
        private ConfigEntry<bool> notificationsEnabled;
        private ConfigEntry<bool> chatSummaryEnabled;
        /// <summary>
        /// Persisted as "id:day" pairs joined by ';', parsed by LoadHistory and rewritten in full
        /// by SaveHistory.
        /// </summary>
        private ConfigEntry<string> unlockHistory;
        /// <summary>
        /// Comma-separated product ids; when empty, the first ObserveUnlocks call snapshots the
        /// store's current list into it, otherwise it is loaded as is.
        /// </summary>
        private ConfigEntry<string> baselineHistory;

        /// <summary>
        /// Only x and y carry over between frames; OnGUI recomputes width and height from the
        /// screen size every frame.
        /// </summary>
        private Rect window = new Rect(35f, 110f, 530f, 620f);
        private Vector2 settingsScroll;
        private GameData activeGame;
        /// <summary>
        /// Product id to the game day it was first observed; it decides when a product unlocked
        /// later becomes orderable.
        /// </summary>
        private readonly Dictionary<int, int> firstSeenDay = new Dictionary<int, int>();
        /// <summary>
        /// Ids that may be ordered with no waiting period, loaded from or written to
        /// baselineHistory.
        /// </summary>
        private readonly HashSet<int> startingProducts = new HashSet<int>();
        /// <summary>
        /// Product id to the unscaled time it was last ordered, so it is not ordered again for 120
        /// seconds unless stock shows up first.
        /// </summary>
        private readonly Dictionary<int, float> pendingOrders = new Dictionary<int, float>();
        /// <summary>
        /// Names from the last order; a non-empty list keeps the notification visible until
        /// DrawNotification clears it after 10 seconds.
        /// </summary>
        private readonly List<string> lastOrderNames = new List<string>();
        /// <summary>
        /// Not persisted, so auto ordering always starts off after a load or a market change.
        /// </summary>
        private bool enabledThisRun;
        private bool menuOpen;
        private bool shopReady;
        /// <summary>
        /// Set while a manual order is detected, so that the frame it ends can push the next scan
        /// back a little.
        /// </summary>
        private bool sawManualActivity;
        private bool manualOrdering;
        /// <summary>
        /// Stays false until ObserveUnlocks has loaded the baseline; scans cannot start before
        /// that.
        /// </summary>
        private bool initializedStore;
        private float nextScan;
        private float nextManualCheck;
        private float nextUnlockCheck;
        /// <summary>
        /// Non-null only while a scan is running; holds a snapshot of the available ids, with
        /// scanCursor as the next index to check.
        /// </summary>
        private List<int> scanIds;
        private List<int> chosen;
        private int scanCursor;
        private float scanTotal;
        private float notificationStart;
        private string status = "Off. Press F8 to enable.";
        private GUIStyle titleStyle;
        private GUIStyle headingStyle;
        private GUIStyle labelStyle;
        private GUIStyle buttonStyle;
        private GUIStyle toggleStyle;
        private GUIStyle sliderStyle;
        private GUIStyle thumbStyle;
        private GUIStyle windowStyle;
        private Texture2D windowTexture;
        private GUIStyle noticeTitleStyle;
        private GUIStyle noticeItemStyle;
        private GUIStyle noticeShadowStyle;
        /// <summary>
        /// Private game methods looked up once by reflection; either can be null, and the code that
        /// uses them checks for that.
        /// </summary>
        private static readonly MethodInfo GetStockMethod = typeof(ManagerBlackboard).GetMethod("GetProductsExistences", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo ChatRpcMethod = typeof(PlayerObjectController).GetMethod("RpcReceiveChatMsg", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Binds every setting before LoadHistory reads unlockHistory, then listens for scene
        /// changes so per-store state is dropped when the market changes.
        /// </summary>
        private void Awake()
        {
            moneyFloor = Config.Bind("Ordering", "MoneyFloorV3", 5000f, "Never spend below this amount. Default $5,000.");
            scanInterval = Config.Bind("Ordering", "ScanIntervalSeconds", 10f, "Seconds between scans (5 to 60 in the menu).");
            includeNew = Config.Bind("New stock", "IncludeNewlyUnlocked", false, "Allow products unlocked after the initial store snapshot.");
            newDelay = Config.Bind("New stock", "WaitStoreDays", 1, "Wait 1, 2, or 3 store days after a new product unlocks.");
            notificationsEnabled = Config.Bind("Notifications", "ShowOrderNotifications", true, "Show ordered product names below the day and time HUD.");
            chatSummaryEnabled = Config.Bind("Notifications", "SendChatOrderSummaries", true, "Send a short order summary to all players using the game's chat.");
            unlockHistory = Config.Bind("New stock", "UnlockHistory", "", "Internal day tracking for newly unlocked products.");
            baselineHistory = Config.Bind("New stock", "BaselineProducts", "", "Products available when this mod first sees the store.");
            LoadHistory();
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        /// <summary>
        /// Runs a fixed gate sequence each frame: detect a new GameData instance, check that the
        /// store objects and the network are live, require the server role, handle the keys, poll
        /// for unlocks and manual ordering, then advance or start a scan.
        /// </summary>
        private void Update()
        {
            GameData game = GameData.Instance;
            // A different GameData instance means another store was loaded, so the old session's
            // runtime state is reset before the new one is adopted.
            if (!ReferenceEquals(game, activeGame))
            {
                if (!ReferenceEquals(activeGame, null))
                {
                    ResetForMarketChange();
                }
                activeGame = game;
            }

            ProductListing listing = ProductListing.Instance;
            // Each failing gate resets only if something was active, so the status text and timers
            // are not rewritten every frame while idle.
            if (game == null || !game.isActiveAndEnabled || listing == null || !listing.isActiveAndEnabled || listing.availableProducts == null || (!Mirror.NetworkServer.active && !Mirror.NetworkClient.active))
            {
                if (shopReady || menuOpen || enabledThisRun)
                {
                    ResetForMarketChange();
                }
                return;
            }

            ManagerBlackboard board = game.GetComponent<ManagerBlackboard>();
            if (board == null || !board.isActiveAndEnabled)
            {
                if (shopReady || menuOpen || enabledThisRun)
                {
                    ResetForMarketChange();
                }
                return;
            }

            // The host is the store authority. Wait for the network object before
            // anyone can use the mod's settings or controls.
            if (!Mirror.NetworkServer.active)
            {
                if (shopReady || menuOpen || enabledThisRun)
                {
                    ResetForMarketChange();
                }
                return;
            }

            // Both OnGUI and the F7/F8 keys depend on this flag, so the menu cannot open until
            // every check above has passed.
            shopReady = true;
            if (Input.GetKeyDown(KeyCode.F7))
            {
                menuOpen = !menuOpen;
            }

            if (Input.GetKeyDown(KeyCode.F8))
            {
                ToggleOrdering();
            }

            // Unlock polling is throttled to once per second and runs even while ordering is off,
            // so the baseline and first-seen days are recorded from the start.
            if (Time.unscaledTime >= nextUnlockCheck)
            {
                nextUnlockCheck = Time.unscaledTime + 1f;
                ObserveUnlocks(listing, game.gameDay);
            }

            if (!enabledThisRun)
            {
                return;
            }

            // Scanning for ordering terminals with FindObjectsOfType costs time, so the check runs
            // at most four times per second.
            if (Time.unscaledTime >= nextManualCheck)
            {
                nextManualCheck = Time.unscaledTime + 0.25f;
                manualOrdering = IsManualOrdering(board);
            }

            if (manualOrdering)
            {
                sawManualActivity = true;
            }
            else if (sawManualActivity)
            {
                // Manual ordering has just ended, so the next scan is held back a quarter second
                // instead of starting on the same frame.
                sawManualActivity = false;
                nextScan = Time.unscaledTime + 0.25f;
            }

            if (!Mirror.NetworkServer.active)
            {
                ResetScan();
                status = "Host only: enable on the host.";
                return;
            }
            if (manualOrdering)
            {
                ResetScan();
                status = "Paused while manual ordering is open or listed.";
                return;
            }

            // A new scan starts only after the interval has passed, the baseline is loaded, and
            // funds are strictly above the floor; funds equal to the floor wait a full interval.
            if (scanIds == null)
            {
                if (Time.unscaledTime < nextScan || !initializedStore)
                {
                    return;
                }

                if (game.gameFunds <= moneyFloor.Value)
                {
                    status = "Waiting for money above the limit.";
                    nextScan = Time.unscaledTime + Mathf.Clamp(scanInterval.Value, 5f, 60f);
                    return;
                }

                // The ids are copied so that unlocks during the scan, which spans several frames,
                // do not change the list being walked.
                scanIds = new List<int>(listing.availableProducts);
                chosen = new List<int>();
                scanCursor = 0;
                scanTotal = 0f;
                status = "Checking stock...";
            }

            // Any exception thrown by reflection or by game calls drops the partial scan and waits
            // a full interval, so a failing product cannot make the scan retry every frame.
            try
            {
                ScanBatch(board, listing, game);
            }
            catch (Exception e)
            {
                ResetScan();
                nextScan = Time.unscaledTime + Mathf.Clamp(scanInterval.Value, 5f, 60f);
                status = "Scan failed; see BepInEx log.";
                Logger.LogError(e);
            }
        }

        /// <summary>
        /// Called from both the F8 key and the menu button; it works only on the server.
        /// </summary>
        private void ToggleOrdering()
        {
            // UI and host toggling are unavailable until the shop and host are
            // confirmed ready, so this cannot run too early or for clients.
            if (!Mirror.NetworkServer.active)
            {
                return;
            }

            enabledThisRun = !enabledThisRun;
            ResetScan();
            // A zero wait lets the first scan start on the next Update once initializedStore is
            // true, and clearing nextManualCheck forces an immediate manual-ordering check.
            nextScan = Time.unscaledTime;
            nextManualCheck = 0f;
            status = enabledThisRun ? "On. Waiting for scan." : "Off. Press F8 to enable.";
        }

        private void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // Entering/leaving a market can replace objects without clearing
            // GameData.Instance immediately. De-initialize now so the saved
            // baseline cannot leak into another store.
            ResetForMarketChange();
            // Clearing activeGame stops Update from resetting a second time when it picks up the
            // new GameData instance.
            activeGame = null;
        }

        /// <summary>
        /// Drops all session state and timers and turns ordering off; firstSeenDay and
        /// startingProducts are not cleared here.
        /// </summary>
        private void ResetForMarketChange()
        {
            enabledThisRun = false;
            menuOpen = false;
            shopReady = false;
            // Zeroed timers make the unlock, manual and scan checks run on the first ready frame
            // of the next session.
            ResetScan();
            pendingOrders.Clear();
            lastOrderNames.Clear();
            manualOrdering = false;
            sawManualActivity = false;
            initializedStore = false;
            nextManualCheck = 0f;
            nextUnlockCheck = 0f;
            nextScan = 0f;
            status = "Off. Press F8 to enable.";
        }

        /// <summary>
        /// Setting scanIds to null is what Update treats as "no scan running".
        /// </summary>
        private void ResetScan()
        {
            scanIds = null;
            chosen = null;
            scanCursor = 0;
            scanTotal = 0f;
        }

        /// <summary>
        /// Returns true when any of three signs of manual ordering is present, so the automatic
        /// order never mixes its boxes into a list the player is building.
        /// </summary>
        private bool IsManualOrdering(ManagerBlackboard board)
        {
            // Rows already in the manager's shopping list count as manual activity even when no UI
            // is open.
            if (board.shoppingListParent != null && board.shoppingListParent.transform.childCount > 0)
            {
                return true;
            }

            // An open ordering tab in the manager also counts as manual activity.
            if (board.tabsOBJ != null && board.tabsOBJ.activeInHierarchy)
            {
                return true;
            }

            // Terminals keep their own row list, which can be non-empty without
            // being connected to ManagerBlackboard's shopping list.
            foreach (var device in FindObjectsOfType<OrderingDevice>())
            {
                // Any active and enabled ordering device counts, whether or not its row list is
                // empty.
                if (device.isActiveAndEnabled || (device.listParentOBJ != null && device.listParentOBJ.transform.childCount > 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks one product id per call and picks boxes greedily in list order. A box that does
        /// not fit is skipped, but cheaper ones later in the list can still be added.
        /// </summary>
        private void ScanBatch(ManagerBlackboard board, ProductListing listing, GameData game)
        {
            // The budget is recomputed from live funds on every call, with a negative floor
            // treated as zero. For example, $7,200 in funds and a $5,000 floor give a budget of
            // $2,200.
            float budget = game.gameFunds - Mathf.Max(0f, moneyFloor.Value);
            if (budget <= 0f)
            {
                ResetScan();
                nextScan = Time.unscaledTime + Mathf.Clamp(scanInterval.Value, 5f, 60f);
                status = "Waiting for money above the limit.";
                return;
            }

            // The batch size is one, so a store with 60 available products needs 60 frames before
            // FinishScan runs.
            int end = Math.Min(scanCursor + 1, scanIds.Count);
            while (scanCursor < end)
            {
                int id = scanIds[scanCursor];
                // An id qualifies if it is in the baseline, or if new stock is allowed and enough
                // days have passed. For example, first seen on day 4 with a delay of 1 makes it
                // orderable from day 5.
                if (id >= 0 && id < listing.productsData.Length && listing.productsData[id] != null &&
                    (startingProducts.Contains(id) || (includeNew.Value && firstSeenDay.TryGetValue(id, out int seenDay) && game.gameDay - seenDay >= Mathf.Clamp(newDelay.Value, 1, 3))))
                {
                    // Only arrays with at least three entries are used; a missing method or an
                    // unexpected result skips the product.
                    int[] stock = GetStockMethod?.Invoke(board, new object[] { id }) as int[];
                    if (stock != null && stock.Length >= 3)
                    {
                        // A nonzero count at index 1 or 2 means no order, and also lifts any
                        // pending block early; only when both are zero can the product be picked.
                        if (stock[1] != 0 || stock[2] != 0)
                        {
                            pendingOrders.Remove(id);
                        }
                        else if (!pendingOrders.TryGetValue(id, out float pendingAt) || Time.unscaledTime - pendingAt >= 120f)
                        {
                            // The 0.001 tolerance allows for float rounding when cent prices are
                            // summed. For example, boxes of $1,100.00 and $1,099.99 fit a
                            // $2,199.99 budget even if the sum comes out a hair over.
                            float price = PricePerBox(listing, id);
                            if (price > 0f && !float.IsNaN(price) && !float.IsInfinity(price) && scanTotal + price <= budget + 0.001f)
                            {
                                chosen.Add(id);
                                scanTotal += price;
                            }
                        }
                    }
                }
                scanCursor++;
            }

            // The scan is still in progress; Update calls ScanBatch again next frame with the same
            // chosen list.
            if (scanCursor < scanIds.Count)
            {
                return;
            }
            FinishScan(board, listing, game);
        }

        /// <summary>
        /// Finalizes a completed scan. It rechecks manual ordering, filters the choices again
        /// against current funds, then fills the manager's shopping list and buys.
        /// </summary>
        private void FinishScan(ManagerBlackboard board, ProductListing listing, GameData game)
        {
            // Abort completely if the player jumps into the ordering UI while a
            // long scan is running. Do not clear an order they started manually.
            if (IsManualOrdering(board))
            {
                ResetScan();
                manualOrdering = true;
                sawManualActivity = true;
                status = "Paused for a manual order.";
                return;
            }

            // Funds can change over the frames a scan takes, so the budget is taken again and the
            // choices are filtered in their original order. A box that no longer fits is dropped,
            // and later, cheaper ones can still pass.
            float budget = game.gameFunds - Mathf.Max(0f, moneyFloor.Value);
            List<int> finalChosen = new List<int>();
            float checkedTotal = 0f;
            foreach (int id in chosen)
            {
                float price = PricePerBox(listing, id);
                if (price > 0f && checkedTotal + price <= budget + 0.001f)
                {
                    finalChosen.Add(id);
                    checkedTotal += price;
                }
            }

            // The next interval is scheduled whether or not anything gets ordered.
            ResetScan();
            nextScan = Time.unscaledTime + Mathf.Clamp(scanInterval.Value, 5f, 60f);
            if (finalChosen.Count == 0)
            {
                status = "No eligible boxes within the money limit.";
                return;
            }

            // Each chosen box is added with the same price this code computed, and marked pending
            // so the next scans skip it for 120 seconds.
            foreach (int id in finalChosen)
            {
                board.AddShoppingListProduct(id, PricePerBox(listing, id));
                pendingOrders[id] = Time.unscaledTime;
            }
            // The manager's total is overwritten with the checked sum before BuyCargo, so the
            // charge matches the budget check.
            board.shoppingTotalCharge = checkedTotal;
            board.BuyCargo();
            RecordOrder(finalChosen);
            SendChatSummary(finalChosen.Count, checkedTotal);
            status = "Ordered " + finalChosen.Count + " box" + (finalChosen.Count == 1 ? "" : "es") + " for $" + checkedTotal.ToString("0.00") + ".";
        }

        /// <summary>
        /// Posts a one-line order summary through the chat RPC of the server's own player object,
        /// found by reflection. It returns quietly if the setting is off, the method is missing, or
        /// no server player exists.
        /// </summary>
        private void SendChatSummary(int boxCount, float total)
        {
            if (!chatSummaryEnabled.Value || !Mirror.NetworkServer.active || ChatRpcMethod == null)
            {
                return;
            }

            CustomNetworkManager manager = Mirror.NetworkManager.singleton as CustomNetworkManager;
            if (manager == null || manager.GamePlayers == null)
            {
                return;
            }

            // The first player object with isServer set is taken as the sender.
            PlayerObjectController player = null;
            foreach (var candidate in manager.GamePlayers)
            {
                if (candidate != null && candidate.isServer)
                {
                    player = candidate;
                    break;
                }
            }
            if (player == null)
            {
                return;
            }

            // The host forwards this MultiChat message to every connected player;
            // only the host's local action calls RpcReceiveChatMsg.
            int shown = Math.Min(4, lastOrderNames.Count);
            List<string> names = new List<string>();
            for (int i = 0; i < shown; i++)
            {
                names.Add(lastOrderNames[i]);
            }
            // Names come from lastOrderNames, which RecordOrder has just filled. For example, six
            // products give four names followed by " +2 more".
            string message = "Ordered " + boxCount + " box" + (boxCount == 1 ? "" : "es") + " ($" + total.ToString("0.00") + "): " + string.Join(", ", names);
            if (lastOrderNames.Count > shown)
            {
                message += " +" + (lastOrderNames.Count - shown) + " more";
            }

            try
            {
                ChatRpcMethod.Invoke(player, new object[] { "ShelfSense", message });
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not send order chat summary: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the names of the previous order and restarts the ten-second notification timer.
        /// </summary>
        private void RecordOrder(List<int> productIds)
        {
            lastOrderNames.Clear();
            foreach (int id in productIds)
            {
                string name = null;
                try
                {
                    if (LocalizationManager.instance != null)
                    {
                        // The key is "product" followed by the id; an empty, blank or failed
                        // lookup falls back to "Product #id".
                        name = LocalizationManager.instance.GetLocalizationString("product" + id);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Could not localize product " + id + ": " + e.Message);
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = "Product #" + id;
                }
                lastOrderNames.Add(name);
            }
            notificationStart = Time.unscaledTime;
        }

        // Mirrors ManagerBlackboard.AddShoppingListProduct enough to choose
        // boxes the checked manager can really order with the current funds.
        private static float PricePerBox(ProductListing listing, int id)
        {
            // A tier outside tierInflation gives 0, which both callers treat as not orderable.
            ProductListing.ProductData data = listing.productsData[id];
            if (data.productTier < 0 || data.productTier >= listing.tierInflation.Length)
            {
                return 0f;
            }

            // Rounds to cents twice, once per unit and once per box. For example, a base price of
            // 1.234 with inflation 1.1 gives 1.3574, which rounds to 1.36, and 12 per box gives
            // 16.32.
            float itemCost = Mathf.Round(data.basePricePerUnit * listing.tierInflation[data.productTier] * 100f) / 100f;
            return Mathf.Round(itemCost * data.maxItemsPerBox * 100f) / 100f;
        }

        /// <summary>
        /// Returns early on an empty product list, so an empty snapshot is never written as the
        /// baseline.
        /// </summary>
        private void ObserveUnlocks(ProductListing listing, int currentDay)
        {
            if (listing.availableProducts.Count == 0)
            {
                return;
            }

            // The baseline is set up once per session, before any scan can start.
            if (!initializedStore)
            {
                // When no baseline is saved yet, the current products become the baseline and are
                // written to config.
                if (string.IsNullOrEmpty(baselineHistory.Value))
                {
                    foreach (int id in listing.availableProducts)
                    {
                        startingProducts.Add(id);
                    }
                    baselineHistory.Value = string.Join(",", listing.availableProducts);
                }
                else
                {
                    // Entries that do not parse are skipped.
                    foreach (string item in baselineHistory.Value.Split(','))
                    {
                        if (int.TryParse(item, out int id))
                        {
                            startingProducts.Add(id);
                        }
                    }
                }
                initializedStore = true;
            }

            // Every id not yet recorded gets today's day, including baseline ids on their first
            // sighting; config is written only when something was added.
            bool changed = false;
            foreach (int id in listing.availableProducts)
            {
                if (!firstSeenDay.ContainsKey(id))
                {
                    firstSeenDay[id] = currentDay;
                    changed = true;
                }
            }
            if (changed)
            {
                SaveHistory();
            }
        }

        /// <summary>
        /// Parses "id:day" entries separated by ';'. Malformed parts, including the single empty
        /// entry from an empty string, are ignored, and a later duplicate id overwrites an earlier
        /// one.
        /// </summary>
        private void LoadHistory()
        {
            foreach (string entry in unlockHistory.Value.Split(';'))
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out int id) && int.TryParse(parts[1], out int day))
                {
                    firstSeenDay[id] = day;
                }
            }
        }

        /// <summary>
        /// Writes the whole dictionary back in a single string, in whatever order the dictionary
        /// enumerates.
        /// </summary>
        private void SaveHistory()
        {
            List<string> entries = new List<string>();
            foreach (var pair in firstSeenDay)
            {
                entries.Add(pair.Key + ":" + pair.Value);
            }
            unlockHistory.Value = string.Join(";", entries);
        }

        /// <summary>
        /// Draws nothing until the shop is ready, and then only if the menu is open or a
        /// notification is waiting.
        /// </summary>
        private void OnGUI()
        {
            // EnsureStyles is skipped in the idle case, so styles are built only when something
            // will be drawn.
            if (!shopReady || (!menuOpen && (!notificationsEnabled.Value || lastOrderNames.Count == 0)))
            {
                return;
            }

            EnsureStyles();
            if (notificationsEnabled.Value && lastOrderNames.Count > 0)
            {
                DrawNotification();
            }

            if (!menuOpen)
            {
                return;
            }

            // The window is limited to the screen minus a 16-pixel margin, so a small screen
            // shrinks it instead of clipping it.
            window.width = Mathf.Min(530f, Screen.width - 16f);
            window.height = Mathf.Min(690f, Screen.height - 16f);
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
            // The fixed window id keeps Unity's window state the same from frame to frame.
            window = GUI.Window(773421, window, DrawWindow, GUIContent.none, windowStyle);
            // Clamping again after GUI.Window keeps a drag from moving the window off screen.
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
        }

        /// <summary>
        /// Builds all styles in one go on the first draw, since GUI.skin is only usable inside
        /// OnGUI; labelStyle being non-null marks that they exist.
        /// </summary>
        private void EnsureStyles()
        {
            if (labelStyle != null)
            {
                return;
            }

            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            headingStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold };
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 19, fontStyle = FontStyle.Bold };
            toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 18, wordWrap = true };
            sliderStyle = new GUIStyle(GUI.skin.horizontalSlider) { fixedHeight = 22f };
            thumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb) { fixedWidth = 24f, fixedHeight = 24f };
            titleStyle.normal.textColor = new Color(0.56f, 0.91f, 0.68f);
            headingStyle.normal.textColor = Color.white;
            labelStyle.normal.textColor = Color.white;
            // A 1x1 translucent texture is used as the window background; OnDestroy releases it.
            windowTexture = new Texture2D(1, 1);
            windowTexture.SetPixel(0, 0, new Color(0.07f, 0.1f, 0.12f, 0.55f));
            windowTexture.Apply();
            windowStyle = new GUIStyle(GUI.skin.window);
            windowStyle.normal.background = windowTexture;
            noticeTitleStyle = new GUIStyle(labelStyle) { fontSize = 18, fontStyle = FontStyle.Bold };
            noticeTitleStyle.normal.textColor = new Color(0.65f, 1f, 0.75f);
            noticeItemStyle = new GUIStyle(labelStyle) { fontSize = 17, wordWrap = false };
            noticeShadowStyle = new GUIStyle(noticeItemStyle);
            noticeShadowStyle.normal.textColor = Color.black;
        }

        /// <summary>
        /// Shows the last order under the HUD for ten seconds, then clears lastOrderNames, which
        /// also ends the OnGUI drawing.
        /// </summary>
        private void DrawNotification()
        {
            float elapsed = Time.unscaledTime - notificationStart;
            if (elapsed >= 10f)
            {
                lastOrderNames.Clear();
                return;
            }

            // Seven lines are visible; longer orders scroll instead of pushing the
            // notification off the bottom of the screen.
            int maxVisible = Mathf.Min(7, lastOrderNames.Count);
            // Number of lines beyond the seven visible, in lines; it scales the scroll distance
            // below.
            float overflow = Mathf.Max(0, lastOrderNames.Count - 7);
            float width = Mathf.Min(390f, Screen.width - 16f);
            string header = "AUTO ORDER  •  " + lastOrderNames.Count + " box" + (lastOrderNames.Count == 1 ? "" : "es");
            GUI.Label(new Rect(20f, 105f, width - 24f, 26f), header, noticeTitleStyle);
            // The list scrolls through its overflow over the first eight seconds and then holds
            // for two. For example, ten names give an overflow of 3, so after 4 seconds it has
            // moved 3 × 0.5 × 26 = 39 pixels.
            float scroll = overflow * Mathf.Clamp01(elapsed / 8f) * 26f;
            GUI.BeginGroup(new Rect(20f, 132f, width - 24f, maxVisible * 26f));
            for (int i = 0; i < lastOrderNames.Count; i++)
            {
                // Lines well outside the group's visible height are skipped instead of being drawn
                // and clipped.
                float y = i * 26f - scroll;
                if (y < -26f || y > maxVisible * 26f)
                {
                    continue;
                }
                string line = "• " + lastOrderNames[i];
                Rect rect = new Rect(0f, y, width - 24f, 25f);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), line, noticeShadowStyle);
                GUI.Label(rect, line, noticeItemStyle);
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Called when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (windowTexture != null)
            {
                Destroy(windowTexture);
            }
            // The scene event is static, so the handler has to be removed or it keeps a destroyed
            // plugin referenced.
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        }

        /// <summary>
        /// Window callback: draws a fixed title, a scrolling settings area, and a status line
        /// pinned to the bottom. Each control writes to its config entry only when its value
        /// changes.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUI.Label(new Rect(18f, 8f, window.width - 36f, 34f), "ShelfSense Auto Order", titleStyle);

            // The settings area keeps at least 180 pixels even when the window is short; the
            // scroll view makes up for the rest.
            float viewportHeight = Mathf.Max(180f, window.height - 120f);
            GUILayout.BeginArea(new Rect(22f, 48f, window.width - 44f, viewportHeight));
            settingsScroll = GUILayout.BeginScrollView(settingsScroll, GUILayout.Height(viewportHeight));
            if (GUILayout.Button(enabledThisRun ? "AUTO ORDERING  ON" : "AUTO ORDERING  OFF", buttonStyle, GUILayout.Height(42f)))
            {
                ToggleOrdering();
            }

            GUILayout.Space(12f);
            GUILayout.Label("MONEY TO KEEP", headingStyle, GUILayout.Height(28f));
            GUILayout.Label("Keep at least $" + moneyFloor.Value.ToString("0") + " after an order", labelStyle, GUILayout.Height(27f));
            // Cube-root mapping over $0 to $100,000 gives finer slider control
            // over smaller amounts.
            float moneySlider = Mathf.Pow(Mathf.Clamp01(moneyFloor.Value / 100000f), 1f / 3f);
            float moneySliderValue = GUILayout.HorizontalSlider(moneySlider, 0f, 1f, sliderStyle, thumbStyle, GUILayout.Height(28f));
            // Cubing the slider value reverses the cube root. For example, 0.5 gives $12,500 and
            // 0.1 gives $100.
            float nextMoney = 100000f * moneySliderValue * moneySliderValue * moneySliderValue;
            // Amounts below $100 round to whole dollars, larger ones to tens. For example, a
            // slider at 0.08 gives $51.20, stored as $51.
            nextMoney = nextMoney < 100f ? Mathf.Round(nextMoney) : Mathf.Round(nextMoney / 10f) * 10f;
            if (nextMoney != moneyFloor.Value)
            {
                moneyFloor.Value = nextMoney;
            }

            GUILayout.Space(12f);
            GUILayout.Label("SCAN INTERVAL", headingStyle, GUILayout.Height(28f));
            GUILayout.Label("Every " + scanInterval.Value.ToString("0") + " seconds (default 10)", labelStyle, GUILayout.Height(27f));
            // Rounding keeps the interval at whole seconds between 5 and 60.
            float nextSeconds = Mathf.Round(GUILayout.HorizontalSlider(scanInterval.Value, 5f, 60f, sliderStyle, thumbStyle, GUILayout.Height(28f)));
            if (nextSeconds != scanInterval.Value)
            {
                scanInterval.Value = nextSeconds;
            }

            GUILayout.Space(12f);
            GUILayout.Label("NEW STOCK", headingStyle, GUILayout.Height(28f));
            if (GUILayout.Button(includeNew.Value ? "NEW STOCK  ON" : "NEW STOCK  OFF", buttonStyle, GUILayout.Height(36f)))
            {
                includeNew.Value = !includeNew.Value;
            }
            GUILayout.Label("Wait " + newDelay.Value + " store day" + (newDelay.Value == 1 ? "" : "s") + " after unlocking", labelStyle, GUILayout.Height(27f));
            // The delay snaps to 1, 2 or 3 store days.
            int nextDelay = Mathf.RoundToInt(GUILayout.HorizontalSlider(newDelay.Value, 1f, 3f, sliderStyle, thumbStyle, GUILayout.Height(28f)));
            if (nextDelay != newDelay.Value)
            {
                newDelay.Value = nextDelay;
            }

            GUILayout.Space(13f);
            GUILayout.Label("ORDER NOTIFICATIONS", headingStyle, GUILayout.Height(28f));
            if (GUILayout.Button(notificationsEnabled.Value ? "SCREEN OVERLAY  ON" : "SCREEN OVERLAY  OFF", buttonStyle, GUILayout.Height(36f)))
            {
                notificationsEnabled.Value = !notificationsEnabled.Value;
            }
            GUILayout.Space(6f);
            if (GUILayout.Button(chatSummaryEnabled.Value ? "GAME CHAT  ON" : "GAME CHAT  OFF", buttonStyle, GUILayout.Height(36f)))
            {
                chatSummaryEnabled.Value = !chatSummaryEnabled.Value;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // The status line sits outside the scroll area, so it stays visible while the settings
            // scroll.
            GUI.Label(new Rect(22f, window.height - 57f, window.width - 44f, 46f), status, labelStyle);
            // Only the top 43 pixels, the title strip, can drag the window, which keeps the
            // sliders and buttons from starting a drag.
            GUI.DragWindow(new Rect(0f, 0f, window.width, 43f));
        }

    }
}
