/*
 * Persists filter profiles as one JSON file each under the roaming app-data profiles folder, and
 * app settings as a single settings.json beside them. Every incoming profile name passes through
 * SafeFileName, so loads, saves and deletes all resolve to a file directly inside ProfilesDir.
 * Most methods catch and log failures and return a fallback (null, false, an empty list or default
 * settings). SaveProfile is the exception and lets IO errors reach its caller. Settings are always
 * re-read before being changed, so MergeSettings and SaveWindowState each keep the fields the
 * other one owns.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using FilterLab.Core.Profiles;
using FilterLab.Interop;
using Microsoft.Win32;

namespace FilterLab.Storage;

/// <summary>配置文件与应用设置，存放在 %AppData%\FilterLab。</summary>
internal static class ProfileStore
{
    /// <summary>
    /// Copies the shared protocol options and only adds indentation, so stored files use the same
    /// serializer settings as the messages.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new(JsonProtocol.Options) { WriteIndented = true };

    public static string BaseDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FilterLab");

    public static string ProfilesDir => Path.Combine(BaseDir, "profiles");

    public static string SettingsPath => Path.Combine(BaseDir, "settings.json");

    /// <summary>首次使用时建好目录、放入示例。</summary>
    public static void EnsureInitialized()
    {
        try
        {
            Directory.CreateDirectory(ProfilesDir);
            SeedExamples();
        }
        catch (Exception ex)
        {
            Diag.WriteException("初始化配置目录失败", ex);
        }
    }

    public static List<ProfileInfo> ListProfiles()
    {
        var list = new List<ProfileInfo>();
        try
        {
            Directory.CreateDirectory(ProfilesDir);
            // Each file is parsed in its own try, so one corrupt file is logged and skipped
            // without hiding the rest.
            foreach (var file in Directory.GetFiles(ProfilesDir, "*.json"))
            {
                try
                {
                    var profile = JsonSerializer.Deserialize<FilterLabProfile>(
                        File.ReadAllText(file, Encoding.UTF8), JsonProtocol.Options);
                    if (profile == null) continue;
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    list.Add(new ProfileInfo
                    {
                        FileName = fileName,
                        Name = string.IsNullOrWhiteSpace(profile.Name) ? fileName : profile.Name,
                        Description = profile.Description,
                        UpdatedAt = File.GetLastWriteTime(file),
                    });
                }
                catch (Exception ex)
                {
                    Diag.WriteException("读取配置失败：" + file, ex);
                }
            }
        }
        catch (Exception ex) { Diag.WriteException("列出配置失败", ex); }
        return list.OrderByDescending(p => p.UpdatedAt).ToList();
    }

    public static FilterLabProfile? LoadProfile(string fileName)
    {
        try
        {
            var path = ResolveProfilePath(fileName);
            // A missing file returns null, just as a read or parse failure does.
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<FilterLabProfile>(
                File.ReadAllText(path, Encoding.UTF8), JsonProtocol.Options);
        }
        catch (Exception ex)
        {
            Diag.WriteException("加载配置失败：" + fileName, ex);
            return null;
        }
    }

    /// <summary>保存配置，返回实际用到的文件名（不含扩展名）。</summary>
    public static string SaveProfile(FilterLabProfile profile, string? fileName = null)
    {
        Directory.CreateDirectory(ProfilesDir);
        // An explicit fileName wins over profile.Name, and either one is sanitised; a name that is
        // only whitespace ends up empty and takes the default name.
        var name = string.IsNullOrWhiteSpace(fileName) ? profile.Name : fileName;
        var file = SafeFileName(name);
        if (string.IsNullOrWhiteSpace(file)) file = "未命名配置";
        // The profile passed in is changed in place: its version is forced to 1 and an empty Name
        // is filled from the file name.
        profile.SchemaVersion = 1;
        if (string.IsNullOrWhiteSpace(profile.Name)) profile.Name = file;
        var path = Path.Combine(ProfilesDir, file + ".json");
        // Writes UTF-8 without a BOM and overwrites any existing file with the same sanitised
        // name; IO exceptions propagate to the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(profile, WriteOptions), new UTF8Encoding(false));
        return file;
    }

    public static bool DeleteProfile(string fileName)
    {
        try
        {
            var path = ResolveProfilePath(fileName);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            Diag.WriteException("删除配置失败：" + fileName, ex);
            return false;
        }
    }

    /// <summary>导入外部配置文件，返回导入后的配置名；失败返回 null。</summary>
    public static string? ImportProfile(Window? owner, out string? error)
    {
        // error is cleared on entry, so a cancelled dialog returns null with an empty error, which
        // tells a cancel apart from a failure.
        error = string.Empty;
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "导入配置",
                Filter = "FilterLab 配置 (*.json)|*.json|所有文件 (*.*)|*.*",
            };
            if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) != true) return null;
            var profile = JsonSerializer.Deserialize<FilterLabProfile>(
                File.ReadAllText(dialog.FileName, Encoding.UTF8), JsonProtocol.Options);
            if (profile == null)
            {
                error = "文件内容不是有效的 FilterLab 配置。";
                return null;
            }
            profile.SchemaVersion = 1;
            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                profile.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
            }
            // Saving under the profile's own name overwrites any stored profile whose sanitised
            // name matches. The value returned is profile.Name, not the sanitised file name that
            // SaveProfile returns.
            SaveProfile(profile, profile.Name);
            return profile.Name;
        }
        catch (Exception ex)
        {
            Diag.WriteException("导入配置失败", ex);
            error = ex.Message;
            return null;
        }
    }

    public static string? ExportProfile(string fileName, Window? owner, out string? error)
    {
        error = string.Empty;
        try
        {
            // The stored copy is read through LoadProfile, so a missing profile and an unreadable
            // one both report "not found".
            var profile = LoadProfile(fileName);
            if (profile == null)
            {
                error = "找不到该配置。";
                return null;
            }
            var dialog = new SaveFileDialog
            {
                Title = "导出配置",
                FileName = SafeFileName(profile.Name) + ".json",
                Filter = "FilterLab 配置 (*.json)|*.json|所有文件 (*.*)|*.*",
                DefaultExt = ".json",
                AddExtension = true,
            };
            if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) != true) return null;
            // The loaded profile is re-serialised with indentation and written to whatever path
            // the user picked.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(profile, WriteOptions), new UTF8Encoding(false));
            return dialog.FileName;
        }
        catch (Exception ex)
        {
            Diag.WriteException("导出配置失败", ex);
            error = ex.Message;
            return null;
        }
    }

    public static AppSettings LoadSettings()
    {
        try
        {
            // A missing file, a null result or a read error all fall back to defaults, so callers
            // always get an object.
            if (!File.Exists(SettingsPath)) return new AppSettings();
            var settings = JsonSerializer.Deserialize<AppSettings>(
                File.ReadAllText(SettingsPath, Encoding.UTF8), JsonProtocol.Options);
            return settings ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Diag.WriteException("读取设置失败", ex);
            return new AppSettings();
        }
    }

    public static void SaveSettings(AppSettings settings)
    {
        try
        {
            // The version is stamped on every save; failures are only logged, so the caller is not
            // told when a save is lost.
            settings.SchemaVersion = 1;
            Directory.CreateDirectory(BaseDir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, WriteOptions), new UTF8Encoding(false));
        }
        catch (Exception ex) { Diag.WriteException("保存设置失败", ex); }
    }

    /// <summary>前端回传的设置不包含窗口尺寸，只更新它管理的那几项。</summary>
    public static void MergeSettings(AppSettings incoming)
    {
        // The current settings are loaded first, so the window placement written by
        // SaveWindowState survives. Null collections or objects from the front end are stored as
        // empty defaults instead of null.
        var current = LoadSettings();
        current.ScanScope = incoming.ScanScope;
        current.Categories = incoming.Categories ?? new List<string>();
        current.RuleSet = incoming.RuleSet ?? new FilterLab.Core.Rules.RuleSet();
        current.Visualization = incoming.Visualization ?? new VisualizationProfile();
        SaveSettings(current);
    }

    public static void SaveWindowState(Window window)
    {
        try
        {
            var settings = LoadSettings();
            // Only the placement is replaced; every other field is kept as just read from the
            // file.
            settings.Window = new WindowPlacement
            {
                Width = window.Width,
                Height = window.Height,
                Left = window.Left,
                Top = window.Top,
            };
            SaveSettings(settings);
        }
        catch (Exception ex) { Diag.WriteException("保存窗口状态失败", ex); }
    }

    private static void SeedExamples()
    {
        var addinDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        var examplesDir = Path.Combine(addinDir, "Examples");
        // Without a bundled Examples folder, nothing is seeded and no marker is written, so a
        // later call will try again.
        if (!Directory.Exists(examplesDir)) return;

        var seededMarker = Path.Combine(ProfilesDir, ".examples-seeded");
        if (File.Exists(seededMarker)) return; // 只在第一次放入，之后用户删掉也不会被补回来

        foreach (var file in Directory.GetFiles(examplesDir, "*.json"))
        {
            var target = Path.Combine(ProfilesDir, Path.GetFileName(file));
            // Existing files with the same name are left alone, which keeps a user's profile that
            // shares an example's file name.
            if (!File.Exists(target))
            {
                File.Copy(file, target);
            }
        }
        // The marker holds the seeding time in round-trip format, but only its existence is ever
        // checked.
        File.WriteAllText(seededMarker, DateTime.Now.ToString("o"));
    }

    private static string ResolveProfilePath(string fileName)
    {
        var safe = SafeFileName(fileName);
        // Uses the same fallback as SaveProfile, so a blank name refers to the default-named file.
        if (string.IsNullOrWhiteSpace(safe)) safe = "未命名配置";
        return Path.Combine(ProfilesDir, safe + ".json");
    }

    private static string SafeFileName(string name)
    {
        // Null becomes empty and each invalid file-name character becomes '_'; for example, "
        // a/b.. " becomes "a/b..", then "a_b..", and finally "a_b_" after the steps below.
        var result = (name ?? string.Empty).Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            result = result.Replace(c, '_');
        }
        // Collapses ".." and strips leading and trailing dots and spaces, again after a cut to 80
        // characters; the result can be empty, and callers then substitute a default name.
        result = result.Replace("..", "_").Trim('.', ' ');
        if (result.Length > 80) result = result.Substring(0, 80).TrimEnd('.', ' ');
        return result;
    }
}
