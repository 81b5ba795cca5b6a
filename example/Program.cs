// The host's part, on the stand-ins in stubs/: builds one hosted store, adds the plug-in to a
// GameObject as the loader does, then runs frames of 0.1 s on commands read from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// Main passes each line of standard input, in order, to one Store, so products, funds and plug-in
/// state carry from one command to the next; ReadLine gives null at end of input, which ends the
/// run.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Store store = new Store();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            store.Command(line);
        }
    }
}

public sealed class Store
{
    public readonly GameData game;
    private readonly ManagerBlackboard board;
    private readonly ProductListing listing;
    private readonly LocalizationManager strings;
    private GameObject terminal;

    public Store()
    {
        // Whatever an earlier store left behind goes first, so that this one starts fresh.
        foreach (Transform old in Object.FindObjectsOfType<Transform>())
        {
            Object.Destroy(old.gameObject);
        }
        GameObject managers = new GameObject("Managers");
        game = managers.AddComponent<GameData>();
        game.gameDay = 1;
        board = managers.AddComponent<ManagerBlackboard>();
        // The shopping list and the tabs hang under Managers so that the next Store's sweep
        // removes them along with it. The tabs start hidden until a tabs on command.
        board.shoppingListParent = new GameObject("Shopping list");
        board.tabsOBJ = new GameObject("Tabs");
        board.tabsOBJ.SetActive(false);
        board.shoppingListParent.transform.SetParent(managers.transform);
        board.tabsOBJ.transform.SetParent(managers.transform);
        listing = new GameObject("Products").AddComponent<ProductListing>();
        listing.availableProducts = new List<int>();
        listing.productsData = new ProductListing.ProductData[0];
        // Tier 0 gets a multiplier of 1 until a tiers command replaces the table; tiers with no
        // numbers sets it to null.
        listing.tierInflation = new[] { 1f };
        strings = new GameObject("Localization").AddComponent<LocalizationManager>();
        CustomNetworkManager network = new GameObject("Network").AddComponent<CustomNetworkManager>();
        NetworkManager.singleton = network;
        PlayerObjectController host = new GameObject("Host player").AddComponent<PlayerObjectController>();
        host.isServer = true;
        network.GamePlayers.Add(host);
        NetworkServer.active = true;
        NetworkClient.active = true;
        // The plug-in is added last, so every object it may look up already exists. AddComponent
        // runs its Awake at once, and its base constructor opens the config under Paths.ConfigPath
        // as that path stands now.
        new GameObject("BepInEx").AddComponent<ShelfSenseAutoOrder.ShelfSenseAutoOrder>();
    }

    // Runs one command line; a line that can't be read is reported and skipped.
    public void Command(string line)
    {
        // Runs of spaces collapse, and a line whose first word starts with # is taken as a remark.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#"))
        {
            return;
        }
        // A missing word gives IndexOutOfRangeException, and a bad or too large number gives
        // FormatException or OverflowException. These are reported; any other exception goes up to
        // the caller.
        try
        {
            // Run also gets the whole line, because click captions such as NEW STOCK  OFF hold two
            // spaces that the split would lose.
            if (!Run(words, line.TrimStart()))
            {
                Console.WriteLine("Unknown command: " + line.Trim());
            }
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
        {
            Console.WriteLine("Bad or missing number or word: " + line.Trim());
        }
    }

    /// <summary>
    /// Returns false for an unknown first word and for a guarded case whose guard fails, such as
    /// key with a name that is not a KeyCode.
    /// </summary>
    private bool Run(string[] words, string line)
    {
        switch (words[0])
        {
            case "tiers":
                listing.tierInflation = words.Length > 1 ? words.Skip(1).Select(Number).ToArray() : null;
                break;
            case "product":
                int id = int.Parse(words[1]);
                if (id >= listing.productsData.Length)
                {
                    // The array grows to id + 1 and leaves null slots for ids never defined:
                    // product 3 on an empty array gives length 4, with slots 0 to 2 null.
                    Array.Resize(ref listing.productsData, id + 1);
                }
                listing.productsData[id] = new ProductListing.ProductData { productTier = int.Parse(words[2]), basePricePerUnit = Number(words[3]), maxItemsPerBox = int.Parse(words[4]) };
                if (words.Length > 5)
                {
                    // Any words after the fourth become the name under product<id>, joined by
                    // single spaces; without them no name is stored.
                    strings.strings["product" + id] = string.Join(" ", words.Skip(5));
                }
                if (!listing.availableProducts.Contains(id))
                {
                    listing.availableProducts.Add(id);
                }
                break;
            case "funds":
                game.gameFunds = Number(words[1]);
                break;
            case "day":
                game.gameDay = int.Parse(words[1]);
                break;
            case "stock":
                board.productsExistences[int.Parse(words[1])] = new[] { int.Parse(words[2]), int.Parse(words[3]), int.Parse(words[4]) };
                break;
            case "key" when Enum.TryParse(words[1], out KeyCode key):
                // The pressed key is seen only during the next frame, because RunFrame clears the
                // pressed keys at its end.
                Input.Press(key);
                break;
            case "click" when words.Length > 1:
                GUI.Click(line.Substring("click ".Length));
                break;
            case "slide":
                GUI.Slide(int.Parse(words[1]), Number(words[2]));
                break;
            case "drag":
                GUI.Drag(Number(words[1]), Number(words[2]));
                break;
            case "wait":
                // Seconds become whole frames of 0.1 s: wait 1 runs 10 frames, and wait 0.04
                // rounds to 0 and runs none.
                for (int frames = (int)Math.Round(Number(words[1]) / 0.1f); frames > 0; frames--)
                {
                    Engine.RunFrame(0.1f);
                }
                break;
            case "show":
                GUI.drawn.ForEach(Console.WriteLine);
                Console.WriteLine("funds " + game.gameFunds.ToString("0.00", CultureInfo.InvariantCulture));
                break;
            case "list":
                id = int.Parse(words[1]);
                ProductListing.ProductData data = listing.productsData[id];
                // Box price is base price × tier multiplier × items per box: list 2 for Bread
                // gives 1.25 × 1 × 20 = 25.00.
                board.AddShoppingListProduct(id, data.basePricePerUnit * listing.tierInflation[data.productTier] * data.maxItemsPerBox);
                break;
            case "buy":
                board.BuyCargo();
                break;
            case "tabs":
                board.tabsOBJ.SetActive(OnOff(words[1]));
                break;
            case "terminal":
                bool on = OnOff(words[1]);
                // The old terminal goes in either case, so terminal on given twice still leaves
                // one.
                Object.Destroy(terminal);
                terminal = on ? new GameObject("Terminal") : null;
                terminal?.AddComponent<OrderingDevice>();
                break;
            case "scene":
                SceneManager.SetActiveScene(new Scene { name = words[1] });
                break;
            case "network" when words[1] == "host" || words[1] == "client" || words[1] == "off":
                // host means server and client, client means client only, and off means neither.
                NetworkServer.active = words[1] == "host";
                NetworkClient.active = words[1] != "off";
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Invariant culture, so 2.10 parses the same under any locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// on gives true, off gives false, and any other word throws a FormatException that Command
    /// reports.
    /// </summary>
    private static bool OnOff(string word) => word == "on" || (word == "off" ? false : throw new FormatException());
}
