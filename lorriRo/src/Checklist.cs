/*
 * Models a checklist as an ordered list of top-level groups, where each group holds items and
 * nested groups, and moves it between three forms. The first is a line-oriented save format read
 * and written through a lazily built save manager. The second is a plain-text import/export format
 * in which leading '>' characters give nesting depth, and the third is a set of built-in
 * templates. Loading goes through GetByName into Deserialize, which branches on the stored format
 * version, while Save goes through _Serialize and stamps the change time. Group and Item share the
 * IItem interface, so check-state queries and counts recurse through the tree. Static state holds
 * the cached current checklist, the save manager and a shared empty-named checklist used as a null
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace lorriRo
{

/// <summary>
/// A named checklist whose Groups list holds only top-level groups; an empty Name marks it as the
/// null checklist (IsValid false, IsNull true).
/// </summary>
public class Checklist
{
    /// <summary>
    /// Oldest save format Deserialize accepts; files with a lower version are rejected with null.
    /// </summary>
    public const int FirstAcpFormatVersion = 1018;
    public const int LastAcPFormatVersion = 1021;

    // PRE-VERSION:
    //    .icl file format does not store the actual filename in side the file.
    //    Instead, the actual file path determines the name of the Checklist.
    //


    //  HISTORY:
    //    1018 - Default, Blank Checklist Template
    //    1019 - Default
    //    1020 - Standard Checklist
    //    1021 - Clean Checklist
    //
    //    1022 - NEW: Save a .Name inside the file.
    //    1023 - NEW:  Group .IsCollapsed option
    //    1024 - NEW:  Change .Time marker
    //
    public const int FirstNameFormatVersion = 1022;
    /// <summary>
    /// From this version each group record ends with a line holding its collapse flag or the
    /// not-applicable code.
    /// </summary>
    public const int GroupsCollapseFormatVersion = 1023;
    /// <summary>
    /// From this version the name line is followed by LastChangedTime written as ticks.
    /// </summary>
    public const int ChangeTimestampFormatVersion = 1024;

    /// <summary>
    /// Sentinel line written by the static Serialize for a null checklist; Deserialize maps it back
    /// to null before any version-dependent reading.
    /// </summary>
    private const string NullEntry = "<|.NULL-CHECKLIST.|>";

    ////////////////////////////////////////



    public const int FormatVersion = ChangeTimestampFormatVersion;
    public const string FileExtension = ".icl";

    /// <summary>
    /// Built on first access through SaveMgr.
    /// </summary>
    private static lorriRo.Application.SaveManager<Checklist> s_SaveMgr;



    /// <summary>
    /// Failures are shown to the user in a modal and return null; the checklist name comes from the
    /// file's base name, not from its contents.
    /// </summary>
    public static Checklist ImportFromFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            iMessageBox.ShowModal(null,
                ("File '" + filePath + "' does not exist."), "Failed to import Checklist");
            return null;
        }

        string baseFileName = Utilities.Paths.GetBaseFileNameFromPath(filePath);
        using (StreamReader reader = new StreamReader(filePath))
        {
            Checklist checklist = Checklist.Import(reader, baseFileName);
            if (checklist == null)
            {
                iMessageBox.ShowModal(null, 
                    ("Unable to read file '" + filePath + "', or file contained unexpected contents."), 
                    "Failed to import Checklist");
            }

            return checklist;
        }
    }

    /// <summary>
    /// Feeds each line to ImportLine with one running current group, so item lines attach to the
    /// most recent header. Any exception, including an item line arriving before any header while
    /// currentGroup is still null, is logged and makes the whole import return null.
    /// </summary>
    public static Checklist Import(TextReader reader, string name)
    {
        try
        {
            Checklist checklist = new Checklist(name);
            Checklist.Group currentGroup = null;
            while (reader.Peek() >= 0)
            {
                string line = reader.ReadLine();
                checklist.ImportLine(line, ref currentGroup);
            }

            return checklist;
        }
        catch (Exception ex)
        {
            Log.Error("Checklist.Import exception: {0}", ex);
            return null;
        }
    }

    private void ImportLine(string line, ref Checklist.Group currentGroup)
    {
        // Blank lines are skipped without changing the current group.
        if (string.IsNullOrEmpty(line))
        {
            return;
        }
        // Only a '>' in the very first column marks a header; a line with spaces before its '>'
        // falls through and becomes an item.
        if (line[0] == '>')
        {
            ImportGroupHeader(line, ref currentGroup);
            return;
        }
        ImportItem(line, ref currentGroup);
    }

    private void ImportGroupHeader(string line, ref Checklist.Group currentGroup)
    {
        // ">>>>   Text   "
        string name = line.TrimStart('>');
        // The number of stripped '>' characters sets the depth: one marks a top-level group (level
        // 0), three a level-2 group.
        int neededParentNestedLevel = NestingCountToNestedLevel(line.Length - name.Length);

        Checklist.Group parentGroup = FindParentAtNestedLevel(currentGroup, neededParentNestedLevel);


        // Only reached when no parent could be found, such as a first header deeper than level 0.
        // A chain of empty-named groups is then built from level 0 up to the needed parent level.
        // For example, a first header '>>> X' creates placeholders at levels 0 and 1, and X goes
        // under the level-1 one.
        if (parentGroup == null && neededParentNestedLevel > 0)
        {
            int goalParentLevel = neededParentNestedLevel - 1;
            int missingParentLevel = 0;
            this.AddMissingParents(ref parentGroup, goalParentLevel, ref missingParentLevel);
        }

        Checklist.Group group = new Checklist.Group(
            name: name.Trim(),
            nestedLevel: neededParentNestedLevel,
            parent: parentGroup);

        this.AddGroupToParentOrTopLevel(group, parentGroup);

        // Later item lines attach here, and the next header measures its depth against this group.
        currentGroup = group;
    }

    /// <summary>
    /// Creates one empty-named group per level from missingParentLevel through goalParentLevel,
    /// each nested in the previous one, and leaves parentGroup on the deepest. Both ref arguments
    /// are advanced, so the caller sees the final parent. Nothing is created if missingParentLevel
    /// already exceeds goalParentLevel.
    /// </summary>
    private void AddMissingParents(
        ref Checklist.Group parentGroup, 
        int goalParentLevel,
        ref int missingParentLevel)
    {
        while (missingParentLevel <= goalParentLevel)
        {
            // 'dummy' name since these parents aren't used in imports
            const string dummyParentGroupName = "";

            Checklist.Group newParentGroup = new Checklist.Group(
                name: dummyParentGroupName,
                nestedLevel: missingParentLevel,
                parent: parentGroup);

            this.AddGroupToParentOrTopLevel(newParentGroup, parentGroup);

            parentGroup = newParentGroup;
            missingParentLevel += 1;
        }
    }

    Checklist.Group FindParentAtNestedLevel(Checklist.Group currentGroup, int newNestedLevel)
    {
        // This function must return null if it can't find a parent that is valid for the newNestedLevel

        int currentNestedLevel = currentGroup == null ? 0 : currentGroup.NestedLevel;
        Checklist.Group result;
        int goalParentLevel = newNestedLevel - 1;

        if (newNestedLevel == 0)
        {
            result = null;
            return result;
        }
        if (currentGroup == null)
        {
            return null;
        }
        // Going deeper fills in skipped levels below the current group: with current group A at
        // level 0 and a new level of 2, a placeholder at level 1 is created under A and returned
        // as the parent.
        if (newNestedLevel > currentNestedLevel)
        {
            result = currentGroup;
            int missingParentLevel = (currentGroup.NestedLevel + 1);
            this.AddMissingParents(ref result, goalParentLevel, ref missingParentLevel);
        }
        else
        {
            // Same level or shallower: climb from the current group's parent until the level is at
            // most newNestedLevel - 1. A new level-1 header after a level-2 group therefore gets
            // that group's level-0 ancestor, and a header at the current level gets the current
            // group's parent, making it a sibling.
            result = currentGroup.ParentGroup;
            while (result != null && result.NestedLevel > goalParentLevel)
            {
                result = result.ParentGroup;
            }
        }
        return result;
    }

    static int NestingCountToNestedLevel(int nestingCount) { return (nestingCount - 1); } // 1->0, 2->1, 3->2
    /// <summary>
    /// Inverse of NestingCountToNestedLevel, used by ExportGroup so exported headers re-import at
    /// the same level.
    /// </summary>
    static int NestedLevelToNestingCount(int nestedLevel) { return (nestedLevel + 1); }

    /// <summary>
    /// Imported items always start unchecked, and surrounding whitespace is trimmed from their
    /// text.
    /// </summary>
    private void ImportItem(string line, ref Checklist.Group currentGroup)
    {
        line = line.Trim();
        if (line.Length == 0)
        {
            return;
        }

        Checklist.Item item = new Checklist.Item(line);
        // Throws when no header has been seen yet; Import catches that and returns null.
        currentGroup.AddItem(item);
    }

    /// <summary>
    /// Creates the target folder if needed; any exception is logged and reported as false instead
    /// of being thrown.
    /// </summary>
    public bool ExportToFile(string filePath)
    {
        try
        {
            Utilities.Paths.EnsureDirectoryExistsForFilePath(filePath);
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                return Export(writer);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Checklist.ExportToFile: exception: {0}", ex);
            return false;
        }
    }

    /// <summary>
    /// Writes the plain-text form that Import reads back. Check marks, collapse and not-applicable
    /// states are not written, so a round trip resets them. The result is true whenever no
    /// exception escapes.
    /// </summary>
    public bool Export(StreamWriter writer)
    {
        foreach (Checklist.Group current in this.Groups)
        {
            ExportGroup(current, writer);
        }

        return true;
    }

    /// <summary>
    /// A header is depth+1 '&gt;' characters, a space and the name, so a level-1 group 'Fuel'
    /// becomes '&gt;&gt; Fuel'. Children follow in order, and nested groups recurse so their
    /// headers appear inline.
    /// </summary>
    public void ExportGroup(Checklist.Group group, StreamWriter writer)
    {
        // ">>> Group Name"
        writer.Write(new string('>', NestedLevelToNestingCount(group.NestedLevel)));
        writer.Write(' ');
        writer.WriteLine(group.Name);

        foreach (var item in group.EnumerateItems())
        {
            Group childGroup = item as Group;
            if (childGroup != null)
            {
                this.ExportGroup(childGroup, writer);
            }
            else
            {
                // Any child that is not a group is taken to be an Item.
                writer.WriteLine((item as Item).Text);
            }
        }
    }


    // Current / Singleton Access:
    private static Checklist s_Current = null;
    /// <summary>
    /// Lazily resolves the active checklist; the getter never returns null.
    /// </summary>
    public static Checklist Current
    {
        get
        {
            // Properly Handle null (no file name, for example)
            if (s_Current == null)
            {
                // Tries the current aircraft profile's checklist name, then the first saved name,
                // and finally the shared null checklist. Once something is cached, even the null
                // checklist, later reads return it without searching again.
                s_Current = 
                    GetByName(AircraftProfile.Current?.ChecklistName 
                              ?? SaveMgr.GetFirstName()) 
                    ?? s_NullChecklist;
            }
            return s_Current;
        }


        // defaults to NULL, if not set
        set
        { 
            if (s_Current == value){ return; }

            // Assigning null stores the null checklist, so the getter's non-null rule holds.
            s_Current = value ?? s_NullChecklist;

            // The name is written back to the profile, and the profile saved, only for a real
            // checklist whose name differs from the profile's, so re-selecting the same checklist
            // causes no save.
            if (s_Current.IsValid && AircraftProfile.Current.IsValid
                && AircraftProfile.Current.ChecklistName != s_Current.Name)
            {
                AircraftProfile.Current.ChecklistName = s_Current.Name;
                AircraftProfile.Current.Save();
            }
        }
    }

    // For Early Testing
    public static Checklist TEST_HARDCODED_CHECKLIST()
    {
        // Builds a checklist named Test with two top-level groups, the first holding one item and
        // the second empty; Deserialize returns it for an empty stream.
        var check_list = new Checklist("Test");


        // Group (Top)
        Checklist.Group top_group = new Checklist.Group(
            name: "Group One",
            nestedLevel: 0,
            parent: null);
        check_list.Groups.Add(top_group);

        // Group Items
        Checklist.Item item;

        item = new Checklist.Item("Item One");
        top_group.AddItem(item);



        // Top Group Two
        top_group = new Checklist.Group(
            name: "Group Two",
            nestedLevel: 0,
            parent: null);

        check_list.Groups.Add(top_group);


        return check_list;
    }
    /// <summary>
    /// Validity depends only on a non-empty Name; IsNull is its exact negation.
    /// </summary>
    public bool IsValid { get { return !string.IsNullOrEmpty(this.Name); } }
    public bool IsNull { get { return string.IsNullOrEmpty(this.Name); } }



    // Checklist Data:
    public List<Group> Groups = new List<Group>();


    /// <summary>
    /// Counts top-level groups with at least one direct child; a group whose only child is an empty
    /// nested group still counts.
    /// </summary>
    public int ValidGroupCount()
    {
        int validGroups = 0;
        foreach (Group group in this.Groups)
        {
            if (group.ChildrenCount > 0)
            {
                validGroups += 1;
            }
        }
        return validGroups;
    }


    /// <summary>
    /// The name goes through the Name setter, so construction also calls SaveMgr.ChangeFileName. A
    /// null or empty name, or a refused change, leaves the name empty and the checklist null.
    /// </summary>
    public Checklist(string name)
    {
        this.Name = name;
    }


    public override string ToString()
    {
        if (!this.IsValid)
        {
            return "<NULL>";
        }

        return this.Name;
    }

    private string _name  = "";
    public string Name 
    { 
        get { return _name; }
        set 
        {
            // on Set:
            //   - make sure the new name is, in fact, "changed" (or do nothing)
            //   - rename the file (if possible)
            //   - update the .Name
            if (_name == value || string.IsNullOrEmpty(value))
            {
                return;
            }

            // The stored name changes only when the save manager reports success, keeping the
            // in-memory name and the file name in step; on failure the old name is kept and a
            // coding error is logged.
            if (SaveMgr.ChangeFileName(_name, value))
            { 
                _name = value; 
            }
            else
            {
                Log.CodingError("Checklist.Name.Set() - failed: {0} => {1}", _name, value);
            }
        }
    }

    public DateTime LastChangedTime { get; set; }
    public void UpdateLastChangedTimeToNow()
    {
        // Uses the same UTC clock that MarksAreObsolete compares against.
        this.LastChangedTime = Time.UtcNow;
    }

    /// <summary>
    /// A checklist never stamped keeps DateTime's default value, so it always counts as obsolete.
    /// One stamped 25 hours ago is obsolete too, while one stamped 23 hours ago is not.
    /// </summary>
    public bool MarksAreObsolete 
        // Over 1 day ago?
    {
        get
        {
            var timeSince = Time.UtcNow - LastChangedTime;
            var oneDay = TimeSpan.FromDays(1);
            return timeSince > oneDay;
        }       
    }


    /// <summary>
    /// Same test as IsValid; Save refuses the same case through IsNull.
    /// </summary>
    public bool CanBeSaved
    {
        get { return !string.IsNullOrEmpty(this.Name); }
    }
    /// <summary>
    /// Looks only at top-level groups, and gives true for a checklist with no groups.
    /// </summary>
    public bool AreAllGroupsCollapsed()
    {
        foreach (Group group in this.Groups)
        {
            if (!group.IsCollapsed)
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Only top-level flags change; nested groups keep their own state.
    /// </summary>
    public void CollapseAllGroups()
    {
        foreach (Group group in this.Groups)
        {
            group.IsCollapsed = true;
        }
    }
    /// <summary>
    /// Not-applicable groups stay collapsed, because their IsCollapsed setter turns false into
    /// true.
    /// </summary>
    public void ExpandAllGroups()
    {
        foreach (Group group in this.Groups)
        {
            group.IsCollapsed = false;
        }
    }

    /// <summary>
    /// Returns the following top-level group, or null for the last group or for any nested group.
    /// </summary>
    public Group FindNextGroup(Group group)
    {
        if (group.NestedLevel > 0)
        {
            // only find top-level groups
            return null;
        }
        int index = this.Groups.IndexOf(group) + 1;
        if (index >= 0 && index < this.Groups.Count)
        {
            return this.Groups[index];
        }
        return null;
    }

    /// <summary>
    /// A group not in the top-level list, such as a nested one, gets -1 from IndexOf, so the index
    /// becomes -2 and the result is null; the first group also gives null.
    /// </summary>
    public Group FindPrevGroup(Group group)
    {
        int index = this.Groups.IndexOf(group) - 1;
        if (index >= 0 && index < this.Groups.Count)
        {
            return this.Groups[index];
        }
        return null;
    }

    /// <summary>
    /// Yields top-level groups only; nested groups are not visited.
    /// </summary>
    public IEnumerable<Group> GetAllGroups()
    {
        foreach (Group group in this.Groups)
        {
            yield return group;
        }
    }

    public void AddGroup(Group group)
    {
        this.Groups.Add(group);
    }

    /// <summary>
    /// A nested group goes into its parent's items, which also sets its ParentGroup; only
    /// parentless groups join the top-level list.
    /// </summary>
    public void AddGroupToParentOrTopLevel(Group group, Group parentGroup)
    {
        if (parentGroup != null)
        {
            parentGroup.AddItem(group);
            return;
        }
        this.Groups.Add(group);
    }

    public void InsertGroup(int index, Group group)
    {
        this.Groups.Insert(index, group);
    }

    public void RemoveGroup(Group group)
    {
        this.Groups.Remove(group);
    }

    /// <summary>
    /// Recurses through every nested group and item, including those inside not-applicable groups.
    /// </summary>
    public void ClearAllChecks()
    {
        foreach (Group group in this.Groups)
        {
            group.ClearAllChecks();
        }
    }

    /// <summary>
    ///  returns TRUE if each group (with at least one item) has all items checked
    /// </summary>
    /// <returns></returns>
    public bool AreAllItemsChecked()
    {
        // Groups with no children are skipped, and a not-applicable group counts as fully checked.
        // So [A fully checked, B empty] gives true, while a checklist of only empty groups gives
        // false.
        int groupsWithItems = 0;
        foreach(Group group in this.Groups)
        {
            if (group.ChildrenCount > 0)
            {
                groupsWithItems += 1;
                if (false == group.IsAllChecked())
                {
                    return false;
                }
            }
        }

        // only Groups without any items - return False.
        return (groupsWithItems > 0);
    }

    /// <summary>
    ///  returns TRUE if any Item is Checked/true
    /// </summary>
    public bool IsAnyItemChecked()
    {
        // Empty and not-applicable groups never count as having a check, even when their children
        // are checked.
        foreach(Group group in this.Groups)
        {
            if (group.IsAnyChecked())
            {
                return true;
            }
        }

        return false;
    }




    public static string SaveFolder 
    {
        get
        {
            return Constants.ChecklistDir;
        }
    }
    /// <summary>
    /// Created on first access with the folder, the extension, the current write version and the
    /// handler for newer formats; every load, save, rename and delete here goes through this one
    /// instance.
    /// </summary>
    public static lorriRo.Application.SaveManager<Checklist> SaveMgr
    {
        get{ 
            if ( s_SaveMgr == null )
            {
                s_SaveMgr = new lorriRo.Application.SaveManager<Checklist>(
                    SaveFolder, FileExtension, FormatVersion, 
                    (_HandleNewerFormat));
            }
            return s_SaveMgr; 
        }
    }

    /// <summary>
    /// Warns the user, then returns an empty checklist under the requested name instead of null, so
    /// the caller gets a usable checklist with no groups.
    /// </summary>
    static Checklist _HandleNewerFormat(string name, int formatVer)
    {
        Log.Error("Checklist Format Version is from a newer version.  Please upgrade this device to the latest version of iFly.  Not compatible.: {0}, {1}", formatVer, name);
        iMessageBox.ShowModal(null, 
            (
                "This Checklist '" + name 
                + "' is from a newer version of iFly EFB.  You will need to upgrade to the latest version of iFly EFB to load this Checklist.\n" 
                + "\n"
                + "  (Format: " + formatVer.ToString() + ")"
            ), 
            "Checklist Version Incompatible", iMessageBox.Buttons.OK
        );
        return new Checklist(name);
    }


    /// <summary>
    /// Shared null object: its name stays empty, so IsNull is true and Save refuses it.
    /// </summary>
    static Checklist s_NullChecklist = new Checklist(null);
    // Checklist by Name
    public static Checklist GetByName(string name)
    {
        // Returns null for an empty name or for a name with no saved file; otherwise loading is
        // handed to the save manager with Deserialize as the reader callback.
        if(string.IsNullOrEmpty(name))
        {
            return null;
        }
        string filePath;
        if(SaveMgr.DoesNameExist(name, out filePath))
        {
            return SaveMgr.LoadFromPath(name, filePath, Deserialize);
        }

        return null;
    }
    public static bool HasAtLeastOne()
    {
        return SaveMgr.HasAtLeastOne();
    }
    /// <summary>
    /// Serializes with the change time updated, so every successful call restamps LastChangedTime.
    /// </summary>
    public bool Save()
    {
        if (this.IsNull) return false;
        return SaveMgr.SaveAsName(this.Name, this._Serialize);
    }
    /// <summary>
    /// Removes the saved file by name; this object and the cached Current are left as they are.
    /// </summary>
    public void Delete()
    {
        SaveMgr.DeleteFileByName(this.Name);
    }

    /// <summary>
    /// Also restamps LastChangedTime, because it uses the same overload as Save.
    /// </summary>
    public string SerializeToString()
    {
        var writer = new System.IO.StringWriter();
        this._Serialize(writer);
        return writer.ToString();
    }

    public static void Serialize(Checklist prof, TextWriter writer)
        // Allows NULL checklist to be serialized
    {
        if (prof != null)
        {
            prof._Serialize(writer);
        }
        else
        {
            writer.WriteLine(NullEntry);
        }
    }

    void _Serialize(TextWriter writer)
    {
        _Serialize(writer, updateChangedTime: true);
    }
    /// <summary>
    /// Layout is the name line, the change time as ticks, the top-level group count, then each
    /// group record; this matches what Deserialize expects at FormatVersion.
    /// </summary>
    void _Serialize(TextWriter writer, bool updateChangedTime)
    {
        writer.WriteLine(this.Name);

        if (updateChangedTime)
        {
            this.UpdateLastChangedTimeToNow();
        }
        writer.WriteLine(this.LastChangedTime.Ticks);

        writer.WriteLine(this.Groups.Count);
        foreach(var group in this.Groups)
        {
            // Top-level groups are written at level 0, so only nested groups get the '~>' prefix.
            group.Serialize(writer, nestedLevel: 0);
        }
    }

    public static Checklist Deserialize(
        string expectedName, int formatVersion, 
        TextReader reader)
    {
        return Deserialize(expectedName, formatVersion, reader, false);
    }
    /// <summary>
    /// Reads the _Serialize layout while accepting older versions. Below 1022 the first line is
    /// already the group count, 1022 and 1023 put the name first, and 1024 adds a ticks line
    /// between the name and the count.
    /// </summary>
    public static Checklist Deserialize(
        string expectedName, int formatVersion, 
        TextReader reader,
        bool isRenaming)
    {
        if (formatVersion < FirstAcpFormatVersion) return null;

        string s = reader.ReadLine();
        if (s == null)
        { 
            // Debugging TESTING: return the test checklist...
            return TEST_HARDCODED_CHECKLIST();
        }
        else if (s == NullEntry)
        {
            return null; // NULL checklist...
        }

        // Only rely on deserialized name if FormatVer is 1022+
        string name = expectedName;
        if (formatVersion >= FirstNameFormatVersion)
        {
            name = s;
            // Read the next line, since that's expected now:
            s = reader.ReadLine(); 
        }

        // A stored name that differs from the expected one is replaced by it, so the name passed
        // in wins; the warning is suppressed when isRenaming is set.
        if (!String.IsNullOrEmpty(expectedName) && name != expectedName)
        {
            if (!isRenaming)
            {
                Log.Warn("Checklist.Name doesn't match file path: {0} vs {1}", name, expectedName);
            }
            name = expectedName;
        }
        var prof = new Checklist(name);


        if (formatVersion >= ChangeTimestampFormatVersion)
        {
            long timeTicks;
            // An unparsable timestamp leaves LastChangedTime at its default, but its line is still
            // consumed, so the count is read from the next line.
            if (long.TryParse(s, out timeTicks))
            {
                DateTime utc = new DateTime(timeTicks);
                prof.LastChangedTime = utc;
            }
        	// Read the next line, since that's expected now:
        	s = reader.ReadLine(); 
        }
        int groupCount;
        // A bad group count fails the whole load with null.
        if(!int.TryParse(s, out groupCount))
        {
            return _ErrorOnDeserialize("Failed to parse Group Count: " + s);
        }

        for (int i = 0; i < groupCount; i++)
        {
            var group = Checklist.Group.Deserialize(reader, formatVersion);
            // A group that fails to parse is left out; the loop still runs groupCount times.
            if (group != null)
            {
                prof.Groups.Add(group);
            }
        }

        return prof;
    }
    private static Checklist _ErrorOnDeserialize(string msg)
    {
        Log.Error("Checklist.Deserialize() - failed: {0}", msg);
        return null;
    }


    /// <summary>
    /// Common view of groups and items, so tree walks can recurse without knowing which kind each
    /// child is; groups aggregate over their children, while items answer from their own flag.
    /// </summary>
    public interface IItem
    {
        bool IsGroup { get; }

        // Common details
        string Text { get; set; }

        // Common functions
        bool IsAllChecked();
        bool IsAnyChecked();

        void CheckAll(bool isChecked);
        int CheckedItemCount();
        int RecursiveItemsCount {get;}
    }

    /// <summary>
    /// A named node whose Items may hold both Item and nested Group objects; ParentGroup links
    /// upward and NestedLevel records depth, with 0 for top-level.
    /// </summary>
    public class Group : IItem
    {
        /// <summary>
        /// Set by AddItem and InsertItem; TopAncestorOrSelf and the visible-item walk rely on it to
        /// climb.
        /// </summary>
        public Group ParentGroup;
        private bool _IsCollapsed;
        private bool _IsNotApplicable;

        // Group Name - the only string inside it.
        public string Text
        { 
            get { return Name; }
            set{ Name = value; }
        }

        bool IItem.IsGroup { get{ return true; } }

        /// <summary>
        /// Follows ParentGroup links up to the root of the chain; a group with no parent returns
        /// itself.
        /// </summary>
        public Group TopAncestorOrSelf
        {
            get
            {
                var group = this;
                while (group.ParentGroup != null)
                {
                    group = group.ParentGroup;
                }
                return group;
            }
        }

        // Group Name - the only string inside it.
        public string Name { get; set; }
        public bool IsCollapsed
        {
            get{ return _IsCollapsed; }
            // A not-applicable group cannot be expanded: any assignment becomes true.
            set
            {
                if (this.IsNotApplicable)
                {
                    value = true;
                }
                if (_IsCollapsed == value)
                {
                    return;
                }
                _IsCollapsed = value;
            }
        }
        public bool IsExpanded 
        { 
            get{ return !this.IsCollapsed; }
        }
        public bool IsNotApplicable 
        { 
            get{ return _IsNotApplicable; } 
            // Marking a group not applicable also collapses it; clearing the mark leaves it
            // collapsed.
            set 
            { 
                if (_IsNotApplicable == value){ return; }
                _IsNotApplicable = value;
                if (value)
                {
                    this.IsCollapsed = true;
                }
            }
        } // for "Not Applicable" `if` statements - treated same as IsCollapsed

        /// <summary>
        /// Written before a nested group's name in the save format. Item records start with a
        /// True/False line, so a line starting with this prefix can only be a nested group.
        /// </summary>
        public const string NestedGroupPrefix = "~>";
        /// <summary>
        /// Written in place of the collapse flag for not-applicable groups.
        /// </summary>
        private const string NotApplicableCode = "NA";
        public const int UNLIMITED_VALUE = int.MaxValue;
        public int NestedLevel { get; private set; }
        public bool IsNested => NestedLevel > 0;

        /// <summary>
        /// Advances up to count visible steps from item, starting in this group, and returns the
        /// last item reached, or null if none was reached. Items and collapsed or empty groups each
        /// use one step. An expanded group with children is entered without using a step. Count is
        /// left at the steps not taken. For example, with children [A, G(expanded: B), C] and count
        /// 2 from A: G is entered, B uses one step, and C uses the second and is returned.
        /// </summary>
        public IItem GetNextVisibleItem(IItem item, ref int count)
        {
            Checklist.IItem curItem = null;
            Checklist.Group group = this;

            while (count > 0)
            {
                item = _GetNextVisibleItem(item, ref group);
                if (item == null)
                {
                    break;
                }
                curItem = item;
                if (item is Checklist.Group itemGroup)
                {
                    if (itemGroup.IsCollapsed || itemGroup.Items.Count == 0)
                    {
                        count -= 1;
                    }
                    else
                    {
                        group = itemGroup;
                    }
                }
                else
                {
                    count -= 1;
                }
            }

            return curItem;
        }

        /// <summary>
        /// Order: the first child of an expanded non-empty group, else the next sibling in group,
        /// else the sibling after the nearest ancestor that has one. group is updated to the
        /// container of the returned item, and null comes back once the top of the parent chain is
        /// passed.
        /// </summary>
        static IItem _GetNextVisibleItem(IItem item, ref Checklist.Group group)
        {
            if (item == null)
            {
                return null;
            }
            if (item is Checklist.Group groupAsItem && groupAsItem.IsExpanded 
                && groupAsItem.Items.Count > 0)
            {
                return groupAsItem.Items[0];
            }
            // IndexOf gives -1 for an item not in group, making index 0, which the check rejects.
            int index = group.Items.IndexOf(item) + 1;
            if (0 < index && index < group.Items.Count)
            {
                return group.Items[index];
            }
            while (group.ParentGroup != null)
            {
                int parentIndex = group.ParentGroup.Items.IndexOf(group) + 1;
                group = group.ParentGroup;
                if (0 < parentIndex && parentIndex < group.Items.Count)
                {
                    return group.Items[parentIndex];
                }
            }

            return null;
        }

        public List<IItem> Items { get; private set; } = new List<IItem>();

        /// <summary>
        /// Contents are added directly to the list, so groups passed in keep whatever ParentGroup
        /// they already had.
        /// </summary>
        public Group(
            string name, int nestedLevel, Checklist.Group parent, 
            params Checklist.IItem[] contents)
        {
            this.Name = name;
            this.NestedLevel = nestedLevel;
            this.ParentGroup = parent;

            this.ResetItems(contents);
        }

        /// <summary>
        /// Shows the child count plus the first and last child texts, each cut to 10 characters,
        /// with '..' between them when there are more than two children.
        /// </summary>
        public override string ToString()
        {
            string itemsStr = "";
            if (Items.Count > 0)
            {
                var sb = new StringBuilder();
                sb.Append(" (");
                sb.Append($"'{Utilities.LimitLengthWithDots(Items[0].Text, 10)}'");
                if (Items.Count > 2) { sb.Append(", .."); }
                if (Items.Count > 1) { sb.Append($", '{Utilities.LimitLengthWithDots(Utilities.LastElement(Items).Text, 10)}'"); }
                sb.Append(')');
                itemsStr = sb.ToString();
            }
            return $"Group '{Name}' Items: {Items.Count}{itemsStr}";
        }

        public string ShortDesc          
        { 
            get { return $"{Name} [{Items.Count}]"; }
        }

        public void ClearAllChecks()
        {
            CheckAll(false);
        }

        public void CheckAll(bool isChecked)
        {
            foreach (var item in Items)
            {
                item.CheckAll(isChecked);
            }
        }

        /// <summary>
        /// Empty or not-applicable groups count as fully checked, so they never stop a parent from
        /// being complete.
        /// </summary>
        public bool IsAllChecked()
        {
            if (ChildrenCount == 0 || IsNotApplicable)
            {
                return true;
            }

            foreach(var item in Items)
            {
                if (false == item.IsAllChecked())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Empty or not-applicable groups report no checks, whatever their children hold.
        /// </summary>
        public bool IsAnyChecked()
        {
            if (ChildrenCount == 0 || IsNotApplicable)
            {
                return false;
            }

            foreach(var item in Items)
            {
                if (item.IsAnyChecked())
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsNull { get { return string.IsNullOrEmpty(Name); } }

        /// <summary>
        /// A nested group gets its ParentGroup pointed here, but NestedLevel is not changed, so the
        /// group must be built with the matching level.
        /// </summary>
        public void AddItem(IItem item)
        {
            Items.Add(item);
            Group groupItem = item as Checklist.Group;
            if (groupItem != null)
            {
                groupItem.ParentGroup = this;
            }
        }
        public void InsertItem(int index, IItem item)
        {
            Items.Insert(index, item);
            Group groupItem = item as Checklist.Group;
            if (groupItem != null)
            {
                groupItem.ParentGroup = this;
            }
        }
        public void RemoveItem(Checklist.IItem item)
        {
            Items.Remove(item);
        }
        public void RemoveAt(int index)
        {
            Items.RemoveAt(index);
        }
        public IItem GetItem(int index)
        {
            if (index < 0 || index >= Items.Count)
            {
                Log.CodingError($"Group.GetItem: Invalid index: {index}");
                return null;
            }
            return Items[index];
        }
        public IEnumerable<IItem> EnumerateItems()
        {
            if (this.Items != null)
            {
                foreach (IItem item in this.Items)
                {
                    yield return item;
                }
            }
        }


        /// <summary>
        /// Replaces the list instead of clearing it; a null argument leaves the group empty.
        /// </summary>
        public void ResetItems(IEnumerable<IItem> items = null)
        {
            Items = new List<IItem>();
            if (items != null)
            {
                foreach (IItem item in items)
                {
                    this.Items.Add(item);
                }
            }
        }


        /// <summary>
        /// The record is the name line (prefixed with '~&gt;' when nestedLevel &gt; 0), the direct
        /// child count, each child in order, then 'NA' or the collapse flag. Only one prefix is
        /// written at any depth; depth is recovered on read through the recursion.
        /// </summary>
        public void Serialize(TextWriter writer, int nestedLevel = 0)
        {
            if (nestedLevel > 0)
            {
                writer.WriteLine(NestedGroupPrefix + this.Name);
            }
            else
            {
                writer.WriteLine(this.Name);
            }
            writer.WriteLine(this.ChildrenCount);

            foreach (var item in this.EnumerateItems())
            {
                if (item.IsGroup)
                {
                    (item as Group).Serialize(writer, 1 + nestedLevel);
                }
                else
                {
                    Item.Serialize(writer, item as Item);
                }
            }

            if (IsNotApplicable)
            {
                writer.WriteLine(NotApplicableCode);
            }
            else
            {
                // Written as True or False, which bool.TryParse reads back.
                writer.WriteLine(this.IsCollapsed);
            }
        }
        /// <summary>
        /// The child's first line decides its kind: a '~&gt;' prefix starts a nested group one
        /// level deeper with this group as parent, and anything else is read as an item's checked
        /// flag.
        /// </summary>
        public IItem DeserializeItem(TextReader reader, int formatVersion, int nestedLevel)
        {
            string line = reader.ReadLine();
            if (line != null && line.StartsWith(NestedGroupPrefix))
            {
                return Deserialize(
                    line.Substring(NestedGroupPrefix.Length),
                    reader, formatVersion, this, nestedLevel + 1);
            }
            else
            {
                return Item.Deserialize(line, reader, formatVersion);
            }
        }

        /// <summary>
        /// Reads a top-level group: its first line is the name, and it has no parent.
        /// </summary>
        public static Group Deserialize(
            TextReader reader, int formatVersion)
        {
            return Deserialize(
                reader.ReadLine(),
                reader, formatVersion, null);
        }
        /// <summary>
        /// Returns null if the child count or the collapse flag cannot be parsed. Before 1023 no
        /// flag line exists, and the group stays expanded.
        /// </summary>
        public static Group Deserialize(
            string firstLine, TextReader reader, int formatVersion, Checklist.Group parent, int nestedLevel = 0)
        {
            Group group = new Group(firstLine, nestedLevel, parent);

            string s = reader.ReadLine();
            int itemCount;
            if (!int.TryParse(s, out itemCount))
            {
                return _ErrorOnDeserialize("Failed to parse itemCount: " + s);
            }

            for (int i = 0; i < itemCount; i++)
            {
                var item = group.DeserializeItem(reader, formatVersion, nestedLevel);
                // An empty Item for a bad checked flag is added anyway; a null from a nested
                // group is dropped.
                if (item != null)
                {
                    group.Items.Add(item);
                }
            }

            if (formatVersion >= GroupsCollapseFormatVersion)
            {
                s = reader.ReadLine(); // IsCollapsed flag?
                if (s == NotApplicableCode)
                {
                    group.IsNotApplicable = true;
                    group.IsCollapsed = true;
                }
                else
                {
                    bool isCollapsed;
                    if (!bool.TryParse(s, out isCollapsed))
                    {
                        return _ErrorOnDeserialize("Failed to parse isCollapsed: " + s);
                    }
                    group.IsCollapsed = isCollapsed;
                }
            }

            return group;
        }
        private static Group _ErrorOnDeserialize(string msg)
        {
            Log.Error("Checklist.Group.FromDeserialization() - failed: {0}", msg);
            return null;
        }


        /// <summary>
        /// Counts direct children only, groups and items alike.
        /// </summary>
        public int ChildrenCount
        {
            get{ return this.Items.Count; }
        }

        /// <summary>
        /// Counts leaf items through every nesting level, not group headers; a not-applicable group
        /// and all its contents add 0.
        /// </summary>
        public int RecursiveItemsCount
        {
            get
            {
                if (IsNotApplicable)
                {
                    return 0;
                }

                int myRecursiveItemCount = 0;
                foreach (IItem item in Items)
                {
                    myRecursiveItemCount += item.RecursiveItemsCount;
                }
                return myRecursiveItemCount;
            }
        }

        /// <summary>
        /// Counts checked leaf items recursively, ignoring everything under a not-applicable group.
        /// </summary>
        public int CheckedItemCount()
        {
            if (IsNotApplicable)
            {
                return 0;
            }

            int checkedCount = 0;
            foreach (var item in this.Items)
            {
                checkedCount += item.CheckedItemCount();
            }
            return checkedCount;
        }
    }

    /// <summary>
    /// A leaf with text and a checked flag, answering every IItem query from its own flag.
    /// </summary>
    public class Item : IItem
    {
        /// <summary>
        /// Unchecked item with empty text, so HasValidName is false.
        /// </summary>
        public static Checklist.Item CreateEmpty()
        {
            return new Item(
                isChecked: false,
                name: "");
        }

        public bool IsChecked     { get; set; }
        public string Text   { get; set; }

        public Item(string name = "", bool isChecked = false){
            this.IsChecked = isChecked;
            this.Text = name;
        }


        public override string ToString()
        {
            return "Item '" + this.Text + "'";
        }

        public bool HasValidName { get { return !string.IsNullOrEmpty(this.Text); } }

        // IChecklistItem Support:
         bool IItem.IsGroup { get{ return false; } }

        // Common functions
        bool IItem.IsAllChecked() { return this.IsChecked; }
        bool IItem.IsAnyChecked() { return this.IsChecked; }

        /// <summary>
        /// Sets its own flag; groups reach it through CheckAll recursion.
        /// </summary>
        void IItem.CheckAll(bool isChecked) { this.IsChecked = isChecked; }
        int IItem.CheckedItemCount() { return this.IsChecked ? 1 : 0; }
        /// <summary>
        /// Each item counts as one toward group totals.
        /// </summary>
        int IItem.RecursiveItemsCount { get { return 1; } }

        public static void Serialize(TextWriter writer, Item item)
        {
            item._Serialize(writer);
        }
        protected void _Serialize(TextWriter writer)
        {
            // The checked flag comes first, so Group.DeserializeItem can tell items from nested
            // groups by the first line.
            writer.WriteLine(this.IsChecked);
            writer.WriteLine(this.Text);
        }
        public static Item Deserialize(TextReader reader, int formatVer)
        {
            string s = reader.ReadLine();
            return Deserialize(s, reader, formatVer);
        }
        /// <summary>
        /// firstLine is the flag line already read by the caller; the text is the next line, kept
        /// verbatim.
        /// </summary>
        public static Item Deserialize(string firstLine, TextReader reader, int formatVer)
        {
            string s = firstLine;
            bool isChecked;
            if (!bool.TryParse(s, out isChecked))
            {
                return _ErrorOnDeserialize("Failed to parse IsChecked: " + s);
            }
            string name = reader.ReadLine();

            return new Item(isChecked: isChecked, name: name);
        }
        /// <summary>
        /// Returns an empty item instead of null, so the failed child still takes a slot in its
        /// group.
        /// </summary>
        private static Item _ErrorOnDeserialize(string msg)
        {
            Log.Error("Checklist.Item.Deserialize() - failed: {0}", msg);
            return CreateEmpty();
        }
    }

    /// <summary>
    /// Builds starter checklists. The helper methods write into the static cl, which
    /// CreateNamedTemplate sets before filling, so they only work inside that call.
    /// </summary>
    public static class Templates
    {
        public const string BlankName = "_BLANK_";
        public const string ImportName = "_IMPORT_";
        public const string C172Name = "C172";
        public const string EmergencyName = "Emergency";


        private static Checklist cl;
        /// <summary>
        /// The blank template returns a checklist with no groups, the emergency template fills the
        /// emergency set, and any other template name gets the default flight-phase set.
        /// </summary>
        public static Checklist CreateNamedTemplate(string templateName, string listName)
        {
            cl = new Checklist(listName);

            if (templateName == BlankName)
            {
                return cl;
            }

            if (templateName == EmergencyName)
            {
                FillForEmergency();
            }
            else
            {
                FillForCessna172();
            }

            return cl;
        }

        /// <summary>
        /// Top-level groups come from _AddGroup and nested steps from _AddSubGroup; children appear
        /// in the order they are added.
        /// </summary>
        private static void FillForEmergency()
        {
            var startEngineFireGroup = _AddGroup(
                "ENGINE FIRE DURING START UP",
                "Cranking: CONTINUE");

            _AddSubGroup(
                "IF ENGINE STARTS", startEngineFireGroup,
                "Throttle: 1800 RPM",
                "Engine: SHUTDOWN",
                "Engine: INSPECT");
            _AddSubGroup(
                "IF ENGINE FAILS TO START", startEngineFireGroup,
                "Throttle: FULL OPEN",
                "Mixture: IDLE CUT-OFF",
                "Cranking: CONTINUE",
                "Fuel Shutoff Valve: OFF / PULL OUT",
                "Fuel Pump: OFF",
                "Fire Extinguisher: OBTAIN / ARM",
                "Engine: SECURE",
                "Magnetos: OFF",
                "Master Switch: OFF",
                "Engine: INSPECT");

            var engineFailDuringTakeoffRollGroup = _AddGroup(
                "ENGINE FAILURE DURING TAKEOFF ROLL",
                "Throttle:\tIDLE",
                "Brakes: APPLY",
                "Wing Flaps: RETRACT",
                "Mixture: IDLE CUT-OFF",
                "Fuel Shutoff Valve: OFF / PULL OUT",
                "Magneto Switch: OFF",
                "Master Switch: OFF");

            _AddGroup(
                "ENGINE FAILURE IMMEDIATELY AFTER TAKEOFF",
                "Airspeed: (flaps up) 70 KIAS",
                "Mixture: IDLE CUT-OFF",
                "Fuel Shutoff Valve: OFF / PULL OUT",
                "Magnetos: OFF",
                "Wing Flaps: AS REQUIRED",
                "Master Switch: OFF");

            var engineFailInFlightGroup = _AddGroup(
                "ENGINE FAILURE IN FLIGHT",
                "Pull Back gently to Gain Altitude until airspeed drops to Best Glide",
                "Trim For Best Glide: 68 KIAS",
                "Pick Landing Site",
                "Fly Toward Landing Site",
                "Approach: PARALLEL TO ANY FURROWS");
            _AddSubGroup(
                "TRY TO CORRECT PROBLEM", engineFailInFlightGroup,
                "Fuel Selector: BOTH / FULLEST",
                "Fuel Pump: ON",
                "Fuel Shutoff Valve: IN",
                "Mixture: RICH / AS REQUIRED",
                "Magnetos: ON / BOTH");
            // Added after the subgroup, so this item follows the subgroup within its group.
            _AppendToGroup(engineFailInFlightGroup,
                "FORCED LANDING: EXECUTE");

            var forcedLandingGroup = _AddGroup(
                "FORCED LANDING"
            );
            _AddSubGroup(
                "If time, COMMUNICATE", forcedLandingGroup,
                "Transponder: 7700",
                "Comm Radio: 121.5");
            _AddSubGroup(
                "Prepare for Emergency Landing", forcedLandingGroup,
                "Passenger Briefing: COMPLETE",
                "Seat Belts: SECURE",
                "Sharp/Heavy Objects: STOW",
                "Doors: AJAR");


            _AddGroup(
                "ENGINE FIRE IN FLIGHT",
                "Mixture: IDLE CUT-OFF",
                "Fuel Shutoff Valve: OFF / PULL OUT",
                "Fuel Pump: OFF",
                "Vents Heat / Air (except wing): CLOSED",
                "Airspeed: 100 KIAS",
                "If Fire Continues: Increase Glide Speed until incombustible mixture",
                "FORCED LANDING: EXECUTE");


            _AddGroup(
                "LANDING WITH A FLAT MAIN TIRE", 
                "Wing Flaps: AS NEEDED",
                "Approach: NORMAL",
                "Touchdown: GOOD TIRE FIRST (aileron control - delay touching flat)");


            _AddGroup(
                "AMMETER SHOWS EXCESSIVE RATE OF CHARGE",
                "Master Switch: OFF",
                "Alternator Circuit Breaker: PULL",
                "Non-Essential Electrical Equip.: OFF",
                "LAND AS SOON AS POSSIBLE");

            var lowVoltageGroup = _AddGroup(
                "LOW VOLTAGE LIGHT ILLUMINATES IN FLIGHT",
                "Radios: OFF",
                "Alternator Circuit Breaker: CHECK IN",
                "Master Switch: OFF (both sides)",
                "Master Switch: ON",
                "Low Voltage Light: CHECK OFF",
                "Radios: ON");

            _AddSubGroup(
                "If LOW VOLTAGE LIGHT again", lowVoltageGroup,
                "Alternator: OFF",
                "Non-Essential Electrical Equip.: OFF",
                "LAND AS SOON AS POSSIBLE"
            );
        }

        /// <summary>
        /// Builds only top-level groups of plain items, with no nesting.
        /// </summary>
        private static void FillForCessna172()
        {
		    _AddGroup(
			    "AIRCRAFT ACCEPTANCE", 
			    "Control Lock: REMOVE",
			    "Master Switch: ON",
			    "Flaps: DOWN",
			    "Fuel Quantity: CHECKED",
			    "Avionics Master Switch: ON",
			    "Avionics Fan: CHECK OPERATION",
			    "Annunciator Panel: TEST",
			    "Avionics Master Switch: OFF",
			    "Master Switch: OFF",
			    "Alternate Static Air: OFF",
			    "Maintenance Status / Tachometer: CHECKED",
			    "Hobbs: RECORDED",
			    "AR(R)OW: CHECKED"
			    );

		    _AddGroup(
			    "BEFORE STARTING ENGINE", 
			    "Preflight Inspection: COMPLETE",
			    "Doors: CLOSED AND LATCHED",
			    "Passenger Briefing: COMPLETE",
			    "Seat Belts / Harnesses: ON",
			    "Circuit Breakers: CHECKED IN",
			    "Fuel Selector: BOTH",
			    "Fuel Shutoff Valve: ON",
			    "Electrical Equipment: OFF"
			    );

		    _AddGroup(
			    "STARTING ENGINE", 
			    "Master Switch: ON",
			    "Beacon: ON",
			    "Throttle: OPEN 1/4 INCH",
			    "Fuel Pump: AS REQUIRED",
			    "Mixture: IF REQUIRED ADVANCE TO ~ 5 GPH",
			    "Fuel Pump: OFF",
			    "Propeller Area: CLEAR",
			    "Ignition Switch: START",
			    "Mixture: ADVANCE AFTER START",
			    "Throttle: 1000 RPM",
			    "Oil Pressure: CHECKED",
			    "Avionics: ON",
			    "Flaps: UP",
			    "Mixture: AS REQUIRED"
			    );
		    _AddGroup(
			    "TAXI", 
                "Brakes / Steering: CHECKED",
                "Instruments: CHECKED",
                "Transponder: ALT"
			    );
		    _AddGroup(
			    "BEFORE TAKEOFF", 
			    "Parking Brake: SET",
			    "Doors & Windows: CHECKED",
			    "Flight Controls & Trim: CHECKED",
			    "Fuel Quantity: CHECKED",
			    "Mixture: RICH",
			    "Throttle: 1800 RPM",
			    "Magnetos (Max. 150 RPM / 50 Diff.): CHECKED",
			    "Suction Gauge: CHECKED",
			    "Engine Instruments & Ammeter: CHECKED",
			    "Annunciator Panel: CHECKED",
			    "Throttle: IDLE / 1000 RPM",
			    "Mixture: AS REQUIRED",
			    "Flaps: SET",
			    "Flight Instruments: SET",
			    "Departure Briefing / Avionics: COMPLETE/SET",
			    "Parking Brake: OFF"
			    );
		    _AddGroup(
			    "LINE UP", 
			    "Transponder: ALT",
			    "Exterior Lights: ON",
			    "Pitot Heat: AS REQUIRED",
			    "Mixture: RICH (below 3K' pressure alti.)"
			    );
		    _AddGroup(
			    "CLIMB", 
			    "Flaps: UP",
			    "Mixture: AS REQUIRED",
			    "Engine Gauges: CHECKED",
			    "Airspeed: V (74) until 1000' then 75-85 KIAS"
			    );
		    _AddGroup(
			    "CRUISE", 
			    "Power: SET",
			    "Mixture: AS REQUIRED",
			    "Landing Light: AS REQUIRED",
			    "Heading Indicator / Compass: CHECKED"
			    );
		    _AddGroup(
			    "DESCENT", 
			    "Weather: CHECKED",
			    "Fuel Shutoff Valve: ON",
			    "Fuel Selector: BOTH",
			    "Landing Light: ON",
			    "Autopilot (if installed): OFF"
			    );
		    _AddGroup(
			    "BEFORE LANDING", 
			    "Passenger Briefing: COMPLETE",
			    "Seat Belts / Harnesses: ON",
			    "Fuel Selector: BOTH",
			    "Mixture: AS REQUIRED",
			    "Flaps: SET",
			    "Landing Light: ON",
			    "Autopilot (if installed): OFF"
			    );
		    _AddGroup(
			    "AFTER LANDING", 
			    "Landing / Anti-Collision Light(s): OFF",
			    "Trim: RESET",
			    "Mixture: AS REQUIRED",
			    "Flaps: UP",
			    "Pitot Heat: OFF"
			    );
		    _AddGroup(
			    "SECURING", 
			    "Brakes: HOLD",
			    "Avionics: OFF",
			    "Magnetos: GROUND CHECK",
			    "Mixture: IDLE CUT-OFF",
			    "Magnetos / Keys: OFF & OUT",
			    "Electrical Equipment: OFF",
			    "Master Switch: OFF",
			    "Fuel Selector: LEFT or RIGHT",
			    "Hobbs: RECORD",
			    "Chocks / Control Lock & Tie Down: IN & SECURE"
			    );
        }

        /// <summary>
        /// Creates a level-0 group, appends it to cl's top-level list, then adds one unchecked item
        /// per string.
        /// </summary>
        private static Group _AddGroup(string name, params string[] items)
        {
            Checklist.Group group = new Group(
                name: name,
                nestedLevel: 0,
                parent: null);
            cl.AddGroup(group);

            _AppendToGroup(group, items);

            return group;
        }
        /// <summary>
        /// Nests one level below parent and registers through AddItem, which sets the ParentGroup
        /// link.
        /// </summary>
        private static Group _AddSubGroup(string name, Group parent, params string[] items)
        {
            Checklist.Group group = new Group(
                name: name,
                nestedLevel: parent.NestedLevel + 1,
                parent: parent);
            parent.AddItem(group);

            _AppendToGroup(group, items);

            return group;
        }

        private static void _AppendToGroup(Group g, params string[] items)
        {
            foreach (var item in items)
            {
                g.AddItem(new Checklist.Item(item));
            }
        }
    }

}
}
