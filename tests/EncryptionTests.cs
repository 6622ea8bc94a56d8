/*
 * Checks that maps saved through FileManager load back only when written under the game's own key
 * and unaltered. The constructor routes log lines to Defines.Log and empties the custom maps
 * folder, so each test sees only the files it writes.
 */
using System.IO;
using Newtonsoft.Json;
using Xunit;

public class EncryptionTests
{
    public EncryptionTests()
    {
        Defines.Begin();
        FileManager.CreateDirectories();
        // Emptying the folder lets Assert.Single below count only this test's maps.
        foreach (string f in Directory.GetFiles(FileManager.PathToCustomMaps)) File.Delete(f);
    }

    /// <summary>
    /// Name, id, size and the two object counters are set apart so the reload can check each field.
    /// </summary>
    static UnifiedData Map(string name) => new UnifiedData(new MetaData(name, "id-" + name, true, 64, 32), new ObjectData(41, 7));

    [Fact]
    public void AMapSavedByFileManagerReadsBack()
    {
        FileManager.SaveFile(Map("Valley"));

        MetaData meta = Assert.Single(FileManager.LoadFiles<MetaData>(FileManager.PathToCustomMaps, "meta"));
        Assert.Equal(("Valley", "id-Valley", 64, 32), (meta.fileName, meta.id, meta.width, meta.height));
        UnifiedData map = FileManager.CreateUnifiedData(meta);
        Assert.Equal((41, 7), (map.objectData.currentObjectId, map.objectData.currentDeliveryId));
        // The saved .meta file does not hold the map name as plain text.
        Assert.DoesNotContain("Valley", File.ReadAllText(Path.Combine(FileManager.PathToCustomMaps, "Valley.meta")));
    }

    [Fact]
    public void OnlyFilesWrittenUnderTheKeyRead()
    {
        FileManager.SaveFile(Map("Valley"));
        string path = Path.Combine(FileManager.PathToCustomMaps, "Valley.meta");
        byte[] saved = File.ReadAllBytes(path);
        // Encrypted under a different key, this file is skipped by LoadFiles and logged as an
        // error.
        File.WriteAllBytes(Path.Combine(FileManager.PathToCustomMaps, "Other.meta"),
            Encryption.Encrypt(JsonConvert.SerializeObject(Map("Other").metaData), "another key"));

        Assert.Equal("Valley", Assert.Single(FileManager.LoadFiles<MetaData>(FileManager.PathToCustomMaps, "meta")).fileName);
        Assert.Contains(Defines.Log, l => l.StartsWith("Error: Failed to load map meta data") && l.Contains("Other.meta"));

        byte[] altered = (byte[])saved.Clone();
        // One flipped bit, or a file cut to 40 bytes, makes LoadFile return null.
        altered[20] ^= 1;
        Assert.Null(FileManager.LoadFile<MetaData>(altered));
        Assert.Null(FileManager.LoadFile<MetaData>(saved[..40]));
        Assert.NotNull(FileManager.LoadFile<MetaData>(saved));
    }
}
