/*
 * Holds a campaign's chapters, with a background and a music entry per chapter, plus its named
 * variables and its localized name and description. The static currChapterIndex is shared by every
 * instance and selects the chapter that the getters, SaveChapter, CopyChapter and RemoveChapter
 * act on. A value of -1 means no chapter is selected, so the next save appends a new one.
 * Variables get generated unique names and are looked up by exact name.
 */
using System.Collections.Generic;
using Valritec.Triggers;

#nullable enable
/// <summary>
/// Contains information about a campaign.
/// </summary>
[System.Serializable]
public class Campaign
{
    public static Campaign? currCampaign;
    /// <summary>
    /// The selected chapter index is shared across instances; -1 means none is selected, and
    /// RemoveChapter resets it to -1.
    /// </summary>
    public static int currChapterIndex = -1;

    public List<UnifiedData> chapters;
    public List<string> backgrounds;
    public List<string> music;
    public List<Variable> variables;

    public string id;

    public const string NAME_KEY = "CMP_NAME";
    public const string DESC_KEY = "CMP_DESCRIPTION";
    public Valritec.Triggers.String displayName;
    public Valritec.Triggers.String description;
    
    /// <summary>
    /// Returns the current chapter.
    /// </summary>
    /// <returns></returns>
    public UnifiedData? GetCurrentChapter()
    {
        if(chapters == null || chapters.Count == 0)
        {
            return null;
        }
        
        else 
        {
            // An index of -1 or out of range falls back to the first chapter, so with three
            // chapters and index 5 this returns chapters[0].
            if(currChapterIndex < 0 || currChapterIndex >= chapters.Count)
            {
                return chapters[0];
            }

            else 
            {
                return chapters[currChapterIndex];
            }
        }
    }

    public string? GetBackground()
    {
        // backgrounds and music are indexed by chapter; appending, copying and removing keep them
        // in step.
        if(currChapterIndex < 0 || currChapterIndex >= backgrounds.Count)
        {
            return null;
        }
        
        else
        {
            return backgrounds[currChapterIndex];
        }
    }

    public string? GetMusic()
    {
        if(currChapterIndex < 0 || currChapterIndex >= music.Count)
        {
            return null;
        }

        else
        {
            return music[currChapterIndex];
        }
    }

    /// <summary>
    /// Gets the file name of the campaign.
    /// </summary>
    /// <returns></returns>
    public string GetFileName()
    {
        return displayName.getValue(0);
    }

    public Campaign()
    {
        // Starts with empty lists, and with name and description strings bound to their text keys.
        displayName = new String(NAME_KEY);
        description = new String(DESC_KEY);
        chapters = new List<UnifiedData>();
        this.variables = new List<Variable>();
        backgrounds = new List<string>();
        this.music = new List<string>();
    }

    /// <summary>
    /// Saves a chapter, either creates a new one or overrides an existing one.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="background"></param>
    /// <param name="music"></param>
    public void SaveChapter(UnifiedData data, string background, string music)
    {
        // -1 means a new chapter: it is appended with its background and music, and the index
        // moves to it so later saves overwrite it.
        if (currChapterIndex == -1)
        {
            currChapterIndex = chapters.Count;
            chapters.Add(data);
            backgrounds.Add(background);
            this.music.Add(music);
        }

        else
        {
            // Overwriting replaces only the chapter data; the background and music passed in are
            // not used here.
            chapters[currChapterIndex] = data;
        }
    }

    public void IterateChapters(System.Action<UnifiedData> iterator)
    {
        for(int i = 0; i < chapters.Count; i++)
        {
            iterator.Invoke(chapters[i]);
        }
    }

    /// <summary>
    /// Copies current chapter and creates a new one.
    /// </summary>
    /// <returns></returns>
    public UnifiedData? CopyChapter()
    {
        // Without a valid selected chapter nothing is copied and null is returned.
        if (currChapterIndex >= 0 && currChapterIndex < chapters.Count)
        {
            UnifiedData newData = new UnifiedData(chapters[currChapterIndex].metaData, chapters[currChapterIndex].objectData);

            // The copy goes right after the original and currChapterIndex is left unchanged, so
            // the original stays selected. For example, with index 1 of [A,B,C] the list becomes
            // [A,B,B',C].
            chapters.Insert(currChapterIndex + 1, newData);
            // The background and music are duplicated at the same position only when an entry
            // exists for the current index, which keeps the lists aligned.
            if (currChapterIndex < backgrounds.Count)
            {
                backgrounds.Insert(currChapterIndex + 1, backgrounds[currChapterIndex]);
            }
            if (currChapterIndex < music.Count)
            {
                music.Insert(currChapterIndex + 1, music[currChapterIndex]);
            }

            return newData;
        }

        return null;
    }

    /// <summary>
    /// Removes current chapter.
    /// </summary>
    public void RemoveChapter()
    {
        if (currChapterIndex >= 0 && currChapterIndex < chapters.Count)
        {
            chapters.RemoveAt(currChapterIndex);
            // Background and music entries are removed only if present, so shorter lists don't
            // cause an out-of-range removal.
            if (currChapterIndex < backgrounds.Count)
            {
                backgrounds.RemoveAt(currChapterIndex);
            }
            if (currChapterIndex < music.Count)
            {
                music.RemoveAt(currChapterIndex);
            }
        }

        // The selection is cleared even when nothing was removed, so the next SaveChapter appends.
        currChapterIndex = -1;
    }

    public Variable? CreateVariable()
    {
        // A campaign holds at most 255 variables; at that count null is returned.
        if(variables.Count >= 255)
        {
            return null;
        }

        int i = 1;
        Variable? newVar = null;

        // Tries the localized label followed by 1, 2 and so on up to 9998, and takes the first
        // unused name; if label 1 and label 2 exist, label 3 is created.
        for(; i < 9999; i++)
        {
            string newName = $"{TextTable.getValue("Variable")} {i}";

            if(FindVariable(newName) == null)
            {
                newVar = new Variable(newName);
                break;
            }
        }

        if(newVar == null)
        {
            return null;
        }

        variables.Add(newVar);

        return newVar;
    }

    public Variable? FindVariable(string name)
    {
        // Linear scan by exact name; returns the first match, or null if there is none.
        for(int i = 0; i < variables.Count; i++)
        {
            if(variables[i].name == name)
            {
                return variables[i];
            }
        }

        return null;
    }

    public void IterateVariables(System.Action<Variable> iterator)
    {
        for(int i = 0; i < variables.Count; i++)
        {
            iterator.Invoke(variables[i]);
        }
    }

    public int IndexOfVariable(Variable var)
    {
        return variables.IndexOf(var);
    }

    public void DeleteVariable(Variable var)
    {
        variables.Remove(var);
    }

    public int VarCount()
    {
        return variables.Count;
    }
}
