// Stand-in for the game's own classes that the plug-in uses: the store's data, the manager's
// shopping list, the ordering terminal, the chat and the localized strings. Stock counts and
// strings are set by the host; the chat prints the line every player would see.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameData : MonoBehaviour
{
    public static GameData Instance;
    public int gameDay;
    public float gameFunds;

    private void Awake() => Instance = this;
}

public class ProductListing : MonoBehaviour
{
    public static ProductListing Instance;
    public List<int> availableProducts;
    public ProductData[] productsData;
    public float[] tierInflation;

    private void Awake() => Instance = this;

    public class ProductData
    {
        public int productTier;
        public float basePricePerUnit;
        public int maxItemsPerBox;
    }
}

public class ManagerBlackboard : MonoBehaviour
{
    public GameObject shoppingListParent;
    public GameObject tabsOBJ;
    public float shoppingTotalCharge;
    public readonly Dictionary<int, int[]> productsExistences = new Dictionary<int, int[]>();

    public void AddShoppingListProduct(int productID, float boxPrice)
    {
        new GameObject("Product " + productID).transform.SetParent(shoppingListParent.transform);
        shoppingTotalCharge += boxPrice;
    }

    public void BuyCargo()
    {
        GetComponent<GameData>().gameFunds -= shoppingTotalCharge;
        while (shoppingListParent.transform.childCount > 0)
        {
            Destroy(shoppingListParent.transform.children[0].gameObject);
        }
        shoppingTotalCharge = 0f;
    }

    private int[] GetProductsExistences(int productID) => productsExistences.TryGetValue(productID, out int[] counts) ? counts : new int[3];
}

public class OrderingDevice : MonoBehaviour
{
    public GameObject listParentOBJ;
}

public class PlayerObjectController : Mirror.NetworkBehaviour
{
    private void RpcReceiveChatMsg(string playerName, string message) => Console.WriteLine("[chat] " + playerName + ": " + message);
}

public class CustomNetworkManager : Mirror.NetworkManager
{
    public List<PlayerObjectController> GamePlayers = new List<PlayerObjectController>();
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public readonly Dictionary<string, string> strings = new Dictionary<string, string>();

    private void Awake() => instance = this;

    public string GetLocalizationString(string key) => strings.TryGetValue(key, out string text) ? text : null;
}
