using System;
using System.Collections.Generic;

/// <summary>
/// Represents a collection of lines for a single language (ISO 639-2).
/// </summary>
[Serializable]
public class LanguageFile
{
    public byte Version;
    public string ISO6392Name;

    private Dictionary<string, string> lines;

    private bool IsLoaded => lines != null;

    /// <summary>
    /// Throws KeyNotFoundException for an unknown path once loaded; before loading it returns an
    /// error string instead.
    /// </summary>
    public string Get(string path)
    {
        if (IsLoaded)
        {
            return lines [path];
        }
        return "ERR: " + ISO6392Name + " NOT LOADED";
    }

    /// <summary>
    /// Must run before Get; otherwise every lookup returns the not-loaded message.
    /// </summary>
    public void BuildLocalization()
    {
        lines = new Dictionary<string, string>();
        foreach (var revision in Revisions)
        {
            foreach (var category in revision.Categories)
            {
                foreach (var line in category.Lines)
                {
                    // Keys take the form "Category/Key". Later revisions overwrite earlier ones
                    // for the same key, so revision order decides which text wins.
                    lines [category.Category + "/" + line.Key] = line.Value;
                }
            }
        }
    }

    public List<LinesRevision> Revisions = new List<LinesRevision>();

    /// <summary>
    /// Represents a revision to the file containing lines belonging to a particular 
    /// category (usually all unverified lines during a review period). Outside of periods
    /// of review, there should usually be one revision (usually the first) so there 
    /// are no side effects from processing multiple revisions during runtime.
    /// </summary>
    [Serializable]
    public class LinesRevision
    {
        public byte Revision;
        public List<LinesCategory> Categories = new List<LinesCategory>();
    }

    /// <summary>
    /// Represents categories of lines that belong to a given category.
    /// IE, Miscellaneous lines, Gameplay lines, etc.
    /// Indended for Visual management of files (as in, it's easier to browse for items)
    /// </summary>
    [Serializable]
    public class LinesCategory
    {
        public string Category;
        public Dictionary<string, string> Lines = new Dictionary<string, string>();
    }
}
