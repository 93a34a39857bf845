/*
 * Keeps each group's detail as a JSON file in the app data "groups" folder, named after the group
 * id, and reads it back for offline use. Save logs failures, Load turns them into null and Clear
 * ignores them.
 */
using System.Text.Json;
using PrivaVio.Core.DTOs;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Last known contents of each cached group, one small file per group. Keeps
/// the group screen usable while the device is offline.
/// </summary>
public static class GroupCache
{
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens, so different spellings of
    /// one id share a file. A string that is not a GUID throws here, and Load then returns null.
    /// </summary>
    private static string PathFor(string groupId) =>
        System.IO.Path.Combine(FileSystem.AppDataDirectory, "groups", $"{Guid.Parse(groupId):N}.json");

    public static void Save(GroupDetailDto detail)
    {
        try
        {
            var path = PathFor(detail.Id.ToString());
            // WriteAllText does not create missing folders.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(detail, Json));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    public static GroupDetailDto? Load(string groupId)
    {
        try
        {
            var path = PathFor(groupId);
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<GroupDetailDto>(File.ReadAllText(path), Json)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            var dir = System.IO.Path.Combine(FileSystem.AppDataDirectory, "groups");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }
}
