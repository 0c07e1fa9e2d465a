// Stand-in for the game's SaveSlots (host program, not rebuilt): numbered save slots, one JSON file
// each, in a folder the host chooses; the selected slot and a continue read of a slot's text.
using System;
using System.IO;

public static class SaveSlots
{
    public struct ContinueRead
    {
        public bool ok;
        public string json;
        public string error;
    }

    public static string Folder = Path.Combine(Path.GetTempPath(), "saves");
    public static int SelectedSlot;

    public static string PathFor(int slot) => Path.Combine(Folder, "slot" + slot + ".json");

    public static bool SlotExists(int slot) => File.Exists(PathFor(slot));

    public static ContinueRead ReadForContinue(int slot)
    {
        try
        {
            if (!SlotExists(slot)) return new ContinueRead { ok = false, error = "empty slot" };
            return new ContinueRead { ok = true, json = File.ReadAllText(PathFor(slot)) };
        }
        catch (Exception e)
        {
            return new ContinueRead { ok = false, error = e.Message };
        }
    }

    public static void Write(int slot, string json)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(PathFor(slot), json);
    }

    public static void Delete(int slot)
    {
        if (SlotExists(slot)) File.Delete(PathFor(slot));
    }
}
