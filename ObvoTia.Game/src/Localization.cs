/*
 * Keeps a static registry of loaded languages and serves translated lines from the one selected.
 * Each loader parses text into a LanguageFile, calls BuildLocalization on it and appends the
 * Language. SetLanguage then selects by name and raises onLanguageChanged for listeners to
 * refresh. SetLanguage must succeed before Get once any language is loaded, since the index starts
 * at -1. The XML loader also writes YAML and JSON copies of what it read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;

using Newtonsoft.Json;
using YamlDotNet.Serialization;

using UnityEngine;
using Object = UnityEngine.Object;
using DalnoVo;

/// <summary>
/// Pairs a display name and logo sprite with a LanguageFile that a Localization loader fills in
/// after construction. Dispose destroys the texture and then the sprite.
/// </summary>
public class Language : System.IDisposable
{
    public readonly Sprite logo;
    public readonly string name;
    public LanguageFile file;
    public string ISO6392Name => file.ISO6392Name;

    public Language(Sprite logo, string name)
    {
        this.logo = logo;
        this.name = name;
    }

    public string Get(string path) => file.Get(path);

    public override string ToString()
    {
        return name;
    }

    public void Dispose()
    {
        Object.Destroy(logo.texture);
        Object.Destroy(logo);
    }
}

public static class Localization
{
    private static List<Language> languages = new List<Language>();
    /// <summary>
    /// Stays -1 until SetLanguage finds a matching name.
    /// </summary>
    public static int currentLangIndex { get; private set; } = -1;
    public static Language currentLanguage => languages[currentLangIndex];

    /// <summary>
    /// For change on current language.
    /// </summary>
    public static event System.Action onLanguageChanged;

    public static void LoadLanguageFromJSON(Language language, string json)
    {
        language.file = JsonConvert.DeserializeObject<LanguageFile>(json);
        language.file.BuildLocalization();
        // Same-name entries are not removed here, so SetLanguage, which takes the first match,
        // keeps choosing the earliest one loaded.
        languages.Add(language);
        LowDebug.Log("Loaded lang JSON:" + language.name+"-"+language.ISO6392Name);
    }

    public static void LoadLanguageFromYAML(Language language, string yaml)
    {
        // Ignoring unmatched properties lets YAML files carry keys LanguageFile does not declare
        // without failing.
        var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
        language.file = deserializer.Deserialize<LanguageFile>(yaml);
        language.file.BuildLocalization();
        languages.Add(language);
        LowDebug.Log("Loaded lang YAML:" + language.name + "-" + language.ISO6392Name);
    }

	/// <summary>
	/// Loads a language from XML.<br></br>
	/// This will convert the XML language into YAML and JSON
	/// </summary>
	public static void LoadLegacyLanguageFromXML(Language language, string xml)
	{
        LanguageFile newLanguageFile = new LanguageFile();
        newLanguageFile.Version = 1;
        language.file = newLanguageFile;
        // Earlier languages with this name have their logos disposed and leave the list, so
        // SetLanguage finds this one.
        ReadOnlyCollection<Language> languagesOfSameName = languages.FindAll(o => o.name == language.name).AsReadOnly();
        if (languagesOfSameName.Count() > 0)
        {
            foreach (Language lang in languagesOfSameName)
            {
                lang.Dispose();
                languages.Remove(lang);
            }
        }

        XmlDocument xmlDoc = new XmlDocument();
        // With no resolver the parser fetches no external entities or DTD references.
        xmlDoc.XmlResolver = null;
        xmlDoc.LoadXml(xml);
        // The root may be named language or lines. An empty node list yields null at index 0,
        // which triggers the fallback.
        var xmlLanguageNode = xmlDoc.SelectNodes("language")?[0] ?? xmlDoc.SelectNodes("lines")[0];
        // A root without the attribute gets "???".
        newLanguageFile.ISO6392Name = xmlLanguageNode.Attributes["ISO6392Name"]?.Value ?? "???";
        foreach (XmlNode revisionNode in xmlLanguageNode.ChildNodes)
        {
            if (revisionNode.HasChildNodes)
            {
                // Only child nodes that have children become revisions. The name minus its first
                // character must parse as a byte, so a node named v2 becomes revision 2.
                LanguageFile.LinesRevision newRevision = new LanguageFile.LinesRevision { Revision = System.Convert.ToByte(revisionNode.Name.Substring(1)) };
                newLanguageFile.Revisions.Add(newRevision);
                foreach (XmlNode categoryNode in revisionNode.ChildNodes)
                {
                    LanguageFile.LinesCategory newCategory = new LanguageFile.LinesCategory { Category = categoryNode.Name };
                    newRevision.Categories.Add(newCategory);
                    foreach (XmlNode keyNode in categoryNode.ChildNodes)
                    {
                        if (categoryNode is XmlComment || keyNode is XmlComment)
                        {
                            continue;
                        }
                        string linePath = categoryNode.Name + "/" + keyNode.Name;
                        try
                        {
                            // A rejected Add is logged with its category/key path and the rest of
                            // the file keeps loading.
                            newCategory.Lines.Add(keyNode.Name, keyNode.InnerText);
                        }
                        catch (System.ArgumentException)
                        {
                            LowDebug.LogWarning("Duplicate or null key for " + linePath + " in localization file " + language.name);
                        }
                    }
                }
            }
        }
        newLanguageFile.BuildLocalization();
        // The copies are named after the language, so a language named English gives English.YML
        // and English.JSON. An exception from either write propagates and the language is not
        // added.
        File.WriteAllText(Path.Combine(Disk.OBVOTIA_BASE_PATH, language.name + ".YML"), new YamlDotNet.Serialization.Serializer().Serialize(newLanguageFile));
        File.WriteAllText(Path.Combine(Disk.OBVOTIA_BASE_PATH, language.name + ".JSON"), JsonConvert.SerializeObject(newLanguageFile, Newtonsoft.Json.Formatting.Indented));
        languages.Add(language);
		LowDebug.LogWarning("Loaded lang XML:" + language.name + "-" + language.ISO6392Name + " and converted it to JSON/YML");
    }

    /// <summary>
    /// Matching is exact on name and takes the first match. The event fires even when the same
    /// language is chosen again.
    /// </summary>
    public static bool SetLanguage(string name)
    {
        LowDebug.Log("Setting lang to " + name);
        // An unknown name keeps the current language.
        int index = languages.FindIndex(o => o.name == name);
        if (index < 0)
            return false;
        else
        {
            currentLangIndex = index;
            onLanguageChanged?.Invoke();
            return true;
        }
    }
    public static string Get(string locPath)
    {
        if (languages.Count <= 0)
            return "[LOC:NO LANGUAGES LOADED]";
        try
        {
            // Upper-casing the path makes "menu/play" and "MENU/PLAY" reach the same entry. A
            // missing key returns a marker holding the caller's original casing, e.g.
            // "[LOC:menu/play]".
            return currentLanguage.Get(locPath.ToUpper());
        }
        catch(System.Collections.Generic.KeyNotFoundException)
        {
            LowDebug.LogError("Could not find loc line [" + locPath + "]");
            return "[LOC:" + locPath + "]";
        }
    }

    public static IReadOnlyList<Language> GetLanguages()
    {
        // Returns a read-only view of the live list, not a copy, so later loads and removals show
        // through.
        return languages.AsReadOnly();
    }
}
