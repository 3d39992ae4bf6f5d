// Stand-ins for the game's own types that the plug-in and the ServersideQoL stand-in use.
// They hold data only; the game itself is not rebuilt.
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using UnityEngine;

public class ItemDrop
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

// A width × height chest and the items in it.
public class Inventory
{
    private readonly int _width, _height;
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { _width = width; _height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public int NrOfItems() => _items.Count;
    public int GetWidth() => _width;
    public int GetHeight() => _height;
}

public class LocalizationSettings
{
    public List<TextAsset> Localizations;
}

// The server's own localization: the first language column of the game's CSV files.
public class Localization
{
    private static LocalizationSettings m_localizationSettings;
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public static Localization instance { get; private set; }

    // The host hands in the game's localization files, then the instance is made from them.
    public static void Initialize(List<TextAsset> localizations)
    {
        m_localizationSettings = new LocalizationSettings { Localizations = localizations };
        instance = new Localization();
    }

    private Localization()
    {
        foreach (var asset in m_localizationSettings.Localizations)
        {
            using var parser = new TextFieldParser(new StringReader(asset.text)) { HasFieldsEnclosedInQuotes = true };
            parser.SetDelimiters(",");
            parser.ReadFields(); // заголовок
            while (!parser.EndOfData)
            {
                var row = parser.ReadFields();
                if (row != null && row.Length > 1) _words[row[0]] = row[1];
            }
        }
    }

    // "$token" gives the server language's word, else "[token]".
    public string Localize(string text)
    {
        string key = text.TrimStart('$');
        return _words.TryGetValue(key, out var word) && word.Length > 0 ? word : "[" + key + "]";
    }
}
