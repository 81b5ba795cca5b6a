using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the real plug-in in the example's hosted store, fresh and with its own config folder,
// through the example's commands, and reads what a user would see.
public sealed class ShelfSenseTests : IDisposable
{
    // Milk (12 x $2.10 = $25.20) and Coffee (8 x $3.40 x 1.5 = $40.80) are sold out; Bread is in stock.
    private const string Shop = "tiers 1 1.5\nproduct 1 0 2.10 12 Milk\nproduct 2 0 1.25 20 Bread\nproduct 3 1 3.40 8 Coffee\nstock 2 0 6 2\nfunds 5100\n";
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter output = new StringWriter();
    private Store store;

    public ShelfSenseTests()
    {
        BepInEx.Paths.ConfigPath = folder;
        Console.SetOut(output);
        store = new Store();
    }

    public void Dispose() => Directory.Delete(folder, true);

    private string ConfigFile => Path.Combine(folder, "com.shelfsense.supermarkettogether.autoorder.cfg");

    // Runs the commands and returns what they printed.
    private string Run(string script)
    {
        output.GetStringBuilder().Clear();
        foreach (string line in script.Split('\n'))
        {
            store.Command(line);
        }
        return output.ToString();
    }

    // Commands that open the settings window, click one button and close the window again.
    private static string Switch(string caption) => "key F7\nwait 0.1\nclick " + caption + "\nwait 0.1\nkey F7\n";

    [Fact]
    public void OrdersOneBoxOfEachSoldOutBaselineProduct()
    {
        // Salt is round(0.333, 2) x 12 = $3.96 a box; Tea's tier is outside the inflation table.
        string shown = Run(Shop + "stock 1 3 0 0\nproduct 4 0 0.333 12 Salt\nproduct 5 2 1 10 Tea\nkey F7\nkey F8\nwait 1\nshow");
        // 25.20 + 40.80 + 3.96 = 69.96, which leaves 5100 − 69.96 = 5030.04; Milk with counts 3 0
        // 0 is still ordered, and Bread with 0 6 2 is not.
        Assert.Contains("label Ordered 3 boxes for $69.96.\nfunds 5030.04", shown);
    }

    [Fact]
    public void MoneyFloorIsKept()
    {
        Assert.Contains("label Waiting for money above the limit.\nfunds 5000.00", Run(Shop + "funds 5000\nkey F7\nkey F8\nwait 1\nshow"));
        // From $5050, Milk alone leaves $5024.80 while Milk and Coffee together would leave
        // $4984.00, and only the one box goes out on the scan within the next 10 seconds.
        Assert.Contains("label Ordered 1 box for $25.20.\nfunds 5024.80", Run("funds 5050\nwait 10\nshow"));
    }

    [Theory]
    [InlineData("list 2", "buy")]
    [InlineData("tabs on", "tabs off")]
    [InlineData("terminal on", "terminal off")]
    public void ManualOrderingPausesOrdering(string start, string end)
    {
        // A listed product, open tabs or a terminal each hold back the order; once they are gone,
        // Milk and Coffee go out at 25.20 + 40.80 = 66.00.
        Assert.Contains("label Paused while manual ordering is open or listed.\nfunds 5100.00", Run(Shop + start + "\nkey F7\nkey F8\nwait 1\nshow"));
        Assert.Contains("label Ordered 2 boxes for $66.00.", Run(end + "\nwait 1\nshow"));
    }

    [Fact]
    public void NewStockWaitsForTheSettingAndTheDelay()
    {
        // F7 opens the window early so the later click lands; Tea appears after the first half
        // second, while Milk and Coffee are put in stock.
        Run(Shop + "stock 1 0 1 0\nstock 3 0 1 0\nkey F7\nwait 0.5\nproduct 4 0 1 10 Tea\nkey F8\nwait 1");
        Assert.Contains("label No eligible boxes within the money limit.", Run("day 2\nwait 11\nshow"));
        // With new stock switched on, Tea, first seen on day 1, is still held on day 1 and is
        // ordered on day 2 at 1 × 10 = $10.00.
        Assert.Contains("label No eligible boxes within the money limit.", Run("day 1\nclick NEW STOCK  OFF\nwait 11\nshow"));
        Assert.Contains("label Ordered 1 box for $10.00.", Run("day 2\nwait 11\nshow"));
    }

    [Fact]
    public void RestartKeepsBaselineHistoryAndSettings()
    {
        Run(Shop + "wait 0.5\nday 2\nproduct 4 0 1 10 Tea\nkey F7\nwait 1\nclick GAME CHAT  ON\nwait 0.1");
        Assert.Contains("UnlockHistory = 1:1;2:1;3:1;4:2", File.ReadAllText(ConfigFile));
        Assert.Contains("BaselineProducts = 1,2,3", File.ReadAllText(ConfigFile));
        store = new Store();
        string shown = Run(Shop + "product 4 0 1 10 Tea\nday 3\nkey F7\nkey F8\nwait 1\nshow");
        Assert.Contains("button GAME CHAT  OFF", shown);
        // On day 3 Tea is not a baseline product, so it waits for the new stock setting and comes
        // only after the click.
        Assert.Contains("label Ordered 2 boxes for $66.00.", shown);
        Assert.Contains("label Ordered 1 box for $10.00.", Run("click NEW STOCK  OFF\nwait 10\nshow"));
        Assert.DoesNotContain("[chat]", output.ToString());
    }

    [Fact]
    public void SettingsWindowChangesAndSavesEachSetting()
    {
        Assert.Equal("funds 5100.00\n", Run(Shop + "wait 0.5\nshow"));
        // Clicks go one per frame, because only one can be queued, while the three slider values
        // are queued together. The drag of 5000 leaves the 530 × 690 window at 1390, 390, which
        // reaches exactly to the edges of the 1920 × 1080 screen.
        string shown = Run("key F7\nwait 0.1\nclick AUTO ORDERING  OFF\nslide 1 0.25\nslide 2 70\nslide 3 2.6\nwait 0.1\nclick NEW STOCK  OFF\nwait 0.1\nclick SCREEN OVERLAY  ON\nwait 0.1\nclick GAME CHAT  ON\ndrag 5000 5000\nwait 0.2\nshow");
        foreach (string drawn in new[] { "window 1390 390 530 690", "button AUTO ORDERING  ON", "label Keep at least $1560 after an order", "label Every 60 seconds (default 10)", "button NEW STOCK  ON", "label Wait 3 store days after unlocking", "button SCREEN OVERLAY  OFF", "button GAME CHAT  OFF" })
        {
            Assert.Contains(drawn + "\n", shown);
        }
        // The slider keeps 70 within its range, and 60 seconds is shown and saved; 2.6 days is
        // shown and saved as 3.
        foreach (string saved in new[] { "MoneyFloorV3 = 1560", "ScanIntervalSeconds = 60", "IncludeNewlyUnlocked = True", "WaitStoreDays = 3", "ShowOrderNotifications = False", "SendChatOrderSummaries = False" })
        {
            Assert.Contains(saved, File.ReadAllText(ConfigFile));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NotificationShowsOrderedNamesForTenSeconds(bool overlay)
    {
        string shown = Run(Shop + "product 4 0 1 10\n" + (overlay ? "" : Switch("SCREEN OVERLAY  ON")) + "key F8\nwait 1\nshow");
        // Each name appears twice in the drawn lines; product 4 has no name and shows as Product
        // #4.
        Assert.Equal(overlay, shown.Contains("label AUTO ORDER  •  3 boxes\nlabel • Milk\nlabel • Milk\nlabel • Coffee\nlabel • Coffee\nlabel • Product #4\nlabel • Product #4\nfunds"));
        Assert.DoesNotContain("label", Run("wait 10\nshow"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ChatSummaryGoesOutThroughTheHostPlayer(bool chat)
    {
        string shown = Run(Shop + "funds 6000\nproduct 4 0 1 10 Tea\nproduct 5 0 1 10 Salt\nproduct 6 0 1 10 Rice\nproduct 7 0 1 10 Soap\n" + (chat ? "" : Switch("GAME CHAT  ON")) + "key F8\nwait 1");
        // 25.20 + 40.80 + 4 × 10 = 106.00; the summary names four products and counts the other
        // two.
        Assert.Equal(chat ? "[chat] ShelfSense: Ordered 6 boxes ($106.00): Milk, Coffee, Tea, Salt +2 more\n" : "", shown);
    }

    [Theory]
    [InlineData("network client")]
    [InlineData("network off")]
    public void OnlyTheHostDrawsAndOrders(string network)
    {
        // Without the server flag nothing is drawn or ordered, and the F8 pressed then still
        // leaves ordering off once the host returns.
        Assert.Equal("funds 5100.00\n", Run(Shop + network + "\nkey F7\nkey F8\nwait 1\nshow"));
        Assert.Contains("button AUTO ORDERING  OFF", Run("network host\nkey F7\nwait 0.1\nshow"));
    }

    [Fact]
    public void MarketChangeTurnsOrderingOffAndClosesTheWindow()
    {
        Run(Shop + "funds 0\nkey F7\nkey F8\nwait 0.5\nscene Market\nwait 0.1");
        Assert.Equal("funds 0.00\n", Run("show"));
        Assert.Contains("button AUTO ORDERING  OFF", Run("key F7\nwait 0.1\nshow"));
        Run("key F8\nwait 0.1");
        // After F8, a second market object with its own GameData and ManagerBlackboard leaves the
        // button reading OFF.
        GameObject market = new GameObject("Another market");
        market.AddComponent<GameData>();
        market.AddComponent<ManagerBlackboard>();
        Assert.Equal("funds 0.00\n", Run("wait 0.1\nshow"));
        Assert.Contains("button AUTO ORDERING  OFF", Run("key F7\nwait 0.1\nshow"));
    }

    [Fact]
    public void OrderedProductWaits120SecondsUnlessRestocked()
    {
        Run(Shop + "funds 6000\nkey F7\nkey F8\nwait 1");
        Assert.Contains("label No eligible boxes within the money limit.", Run("wait 10\nshow"));
        Run("stock 1 0 1 0\nwait 10\nstock 1 0 0 0");
        // Milk was back in stock for a while and is ordered at the next scan, while Coffee waits
        // until 120 seconds have passed.
        Assert.Contains("label Ordered 1 box for $25.20.", Run("wait 10\nshow"));
        Assert.Contains("label Ordered 1 box for $40.80.", Run("wait 100\nshow"));
    }

    [Fact]
    public void MalformedUnlockHistoryEntriesAreSkipped()
    {
        // Bread was first seen on day 1; Coffee's entry can't be read, so Coffee counts as seen today.
        File.WriteAllText(ConfigFile, "[New stock]\nIncludeNewlyUnlocked = True\nUnlockHistory = 2:1;junk;3:x\nBaselineProducts = 1\n");
        store = new Store();
        // Milk 25.20 + Bread 25.00 = 50.20; Coffee is not ordered on day 2.
        Assert.Contains("label Ordered 2 boxes for $50.20.", Run(Shop + "stock 2 0 0 0\nday 2\nkey F7\nkey F8\nwait 1\nshow"));
    }

    [Fact]
    public void FailedScanIsLoggedAndRetriedAfterTheInterval()
    {
        string shown = Run(Shop + "tiers\nkey F7\nkey F8\nwait 1\nshow");
        // With tiers set to null the scan throws, and the error is logged under the plug-in's
        // name.
        Assert.Contains("[Error  : ShelfSense Auto Order] System.NullReferenceException", shown);
        Assert.Contains("label Scan failed; see BepInEx log.", shown);
        // After the table is restored, no scan runs for the rest of the 10-second interval; the
        // next scan orders Milk and Coffee.
        Assert.Contains("label Scan failed; see BepInEx log.", Run("tiers 1 1.5\nwait 8.5\nshow"));
        Assert.Contains("label Ordered 2 boxes for $66.00.", Run("wait 1\nshow"));
    }
}
