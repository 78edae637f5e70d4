/*
 * Keeps a collection of pets, habitats, moments and unlocks, repairs it into a consistent shape,
 * and stores it as one JSON file. CompanionStore.Load reads the main file, then falls back to its
 * .backup copy or to older pet files. Any success goes through Result, which runs Normalize unless
 * the save is from a newer version. When nothing usable can be read, Load returns a default
 * collection and marks the store read-only, so Save refuses to write until a later Load. Save
 * writes a temporary file and swaps it in, keeping the previous file as the backup.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleDex.Core;

/// <summary>
/// Serialized root of a save; Normalize must run after deserialization so later code can count on
/// non-null lists, unique ids and values in range.
/// </summary>
public sealed class CompanionCollection
{
    /// <summary>
    /// Version written by this code; Result makes any higher version read-only, and Save refuses to
    /// write it.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// Starts at 1, but TryRead resets it to 0 when the JSON has no version property, so an
    /// unversioned file counts as older and is upgraded.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<CompanionPet> Pets { get; set; } = [];
    public List<CompanionHabitat> Habitats { get; set; } = [];
    public List<CompanionMoment> Moments { get; set; } = [];
    public List<string> Unlocks { get; set; } = [];
    public Guid? SelectedPetId { get; set; }
    public CompanionSettings Settings { get; set; } = new();

    /// <summary>
    /// Holds JSON properties this class has no member for and writes them back on save, so unknown
    /// fields survive a load and save round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Builds one habitat per catalog habitat definition, copying each starter decoration into a
    /// new CompanionDecoration object.
    /// </summary>
    public static CompanionCollection CreateDefault()
    {
        var value = new CompanionCollection();
        foreach (var definition in CompanionCatalog.Habitats)
        {
            value.Habitats.Add(new()
            {
                Name = definition.Name,
                KindId = definition.Id,
                Decorations = definition.StarterDecorations.Select(x => new CompanionDecoration
                {
                    ContentId = x.ContentId, Position = x.Position
                }).ToList()
            });
        }
        return value;
    }

    /// <summary>
    /// Repairs the collection in place. Order matters: habitats are fixed and refilled before pets,
    /// because each pet's habitat check searches Habitats, and moments come after pets so their ids
    /// can be added to pet discoveries.
    /// </summary>
    public void Normalize()
    {
        Pets ??= [];
        Habitats ??= [];
        Moments ??= [];
        Unlocks ??= [];
        Settings ??= new();
        Settings.Normalize();

        Pets.RemoveAll(x => x is null);
        Habitats.RemoveAll(x => x is null);
        Moments.RemoveAll(x => x is null);

        var habitatIds = new HashSet<Guid>();
        foreach (var habitat in Habitats)
        {
            // An empty or repeated id gets a fresh Guid, so the first habitat keeps a shared id
            // and later copies are renumbered.
            if (habitat.Id == Guid.Empty || !habitatIds.Add(habitat.Id))
            {
                habitat.Id = Guid.NewGuid(); habitatIds.Add(habitat.Id);
            }
            habitat.Name = CleanName(habitat.Name, CompanionCatalog.HabitatFor(habitat.Kind)?.Name ?? "Saved habitat");
            habitat.KindId ??= "unknown";
            habitat.Decorations ??= [];
            habitat.Decorations.RemoveAll(x => x is null);
            var decorationIds = new HashSet<Guid>();
            foreach (var decoration in habitat.Decorations)
            {
                if (decoration.Id == Guid.Empty || !decorationIds.Add(decoration.Id))
                {
                    decoration.Id = Guid.NewGuid(); decorationIds.Add(decoration.Id);
                }
                decoration.ContentId ??= "unknown";
                // A position that reports itself as not finite is reset to (160, 120).
                if (!decoration.Position.IsFinite) decoration.Position = new(160, 120);
            }
        }
        foreach (var definition in CompanionCatalog.Habitats)
        {
            // Restores the starter habitat for any catalog kind missing from the save, taken from
            // a fresh default collection.
            if (!Habitats.Any(x => x.Kind == definition.Kind)) Habitats.Add(CreateDefault().Habitats.First(x => x.Kind == definition.Kind));
        }

        var ids = new HashSet<Guid>();
        foreach (var pet in Pets)
        {
            if (pet.Id == Guid.Empty || !ids.Add(pet.Id))
            {
                pet.Id = Guid.NewGuid(); ids.Add(pet.Id);
            }
            pet.SpeciesId ??= "unknown";
            pet.ColorId ??= "cream";
            var species = CompanionCatalog.SpeciesFor(pet.Species);
            pet.Name = CleanName(pet.Name, species?.DefaultName ?? "Saved companion");
            // Bond is kept in 0..100 and the daily amount in 0..6; for example 140 becomes 100, 9
            // becomes 6, and NaN becomes 0.
            pet.Bond = double.IsFinite(pet.Bond) ? Math.Clamp(pet.Bond, 0, 100) : 0;
            pet.BondEarnedToday = double.IsFinite(pet.BondEarnedToday) ? Math.Clamp(pet.BondEarnedToday, 0, 6) : 0;
            pet.Personality ??= new();
            // Unit clamps each trait to 0..1, so 1.7 becomes 1 and NaN becomes 0.5.
            pet.Personality.Curiosity = Unit(pet.Personality.Curiosity);
            pet.Personality.Playfulness = Unit(pet.Personality.Playfulness);
            pet.Personality.Sociability = Unit(pet.Personality.Sociability);
            // Blank entries are dropped and duplicates removed with a case-sensitive comparison,
            // keeping first-seen order.
            pet.Favorites = (pet.Favorites ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
            pet.Discoveries = (pet.Discoveries ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
            // Only pets with a known species are re-homed: when the current habitat id matches no
            // compatible habitat, the pet moves to the first compatible one.
            if (species is not null && !Habitats.Any(x => x.Id == pet.HabitatId && CompanionCatalog.Compatible(pet.Species, x.Kind)))
                pet.HabitatId = Habitats.First(x => CompanionCatalog.Compatible(pet.Species, x.Kind)).Id;
        }

        Unlocks = Unlocks.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
        // A moment is identified by its pet and id together, so the same moment id may appear once
        // per pet.
        Moments = Moments.DistinctBy(x => (x.PetId, x.Id)).ToList();
        foreach (var moment in Moments)
        {
            // Each moment's unlock, and its id as a discovery of its pet, are added if missing, so
            // unlocks and discoveries cover every recorded moment.
            if (!string.IsNullOrWhiteSpace(moment.UnlockId) && !Unlocks.Contains(moment.UnlockId)) Unlocks.Add(moment.UnlockId);
            var pet = Pets.FirstOrDefault(x => x.Id == moment.PetId);
            if (pet is not null && !pet.Discoveries.Contains(moment.Id)) pet.Discoveries.Add(moment.Id);
        }
        // A selection that names no pet falls to the first pet with a known species, or to null
        // when there is none.
        if (!Pets.Any(x => x.Id == SelectedPetId)) SelectedPetId = Pets.FirstOrDefault(x => x.Species != PetSpecies.Unknown)?.Id;
        if (!Habitats.Any(x => x.Id == Settings.PinnedHabitatId)) Settings.PinnedHabitatId = null;
        // Only raises the version; Result keeps saves from newer versions away from this method.
        if (Version < CurrentVersion) Version = CurrentVersion;
    }

    internal static string CleanName(string? value, string fallback)
    {
        // Removes control characters, then trims; a tab, Mochi and a newline become Mochi. An
        // empty result takes the fallback, and longer text keeps its first 32 characters.
        var text = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return text.Length == 0 ? fallback : text[..Math.Min(text.Length, 32)];
    }

    private static double Unit(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.5;
}

/// <summary>
/// Recovered is true when data came from the backup or a read failed; ReadOnly means Save will
/// refuse to write; Message is user-facing text or null.
/// </summary>
public sealed record CompanionLoadResult(CompanionCollection Collection, bool Recovered, bool ReadOnly, string? Message);

public sealed class CompanionStore
{
    /// <summary>
    /// 4 MiB, checked against the file length before parsing.
    /// </summary>
    private const long MaximumBytes = 4L * 1024 * 1024;
    private readonly string _path;
    private readonly object _gate;
    /// <summary>
    /// Set by Load, Result and Save when writing could overwrite data this code cannot read;
    /// cleared only at the start of Load.
    /// </summary>
    private bool _readOnly;
    /// <summary>
    /// One lock object per full path, compared case-insensitively, so separate stores for the same
    /// file in this process take turns reading and writing.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive names plus tolerated trailing commas and comments let hand-edited or older
    /// files load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true, AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public CompanionStore(string path)
    {
        // The full path is the lock key, so relative and absolute forms of one file share a gate.
        _path = Path.GetFullPath(path);
        _gate = Gates.GetOrAdd(_path, _ => new object());
    }

    public CompanionLoadResult Load()
    {
        lock (_gate)
        {
            _readOnly = false;
            // With no main file, sources are tried in order: backup, then the first older pet file
            // that exists, then a fresh default.
            if (!File.Exists(_path))
            {
                var recovered = TryRead(_path + ".backup", out var backupError);
                if (recovered != null) return Result(recovered, true, "The previous companion save was recovered.");
                foreach (var name in new[] { "pets.json", "companions-v0.json" })
                {
                    var candidate = Path.Combine(Path.GetDirectoryName(_path)!, name);
                    // The loop stops at the first older file that exists: it is migrated, or its
                    // failure makes the store read-only instead of trying the next name.
                    if (candidate.Equals(_path, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate)) continue;
                    var migrated = TryRead(candidate, out var error, legacy: true);
                    if (migrated != null)
                        return Result(migrated, false, "Existing companions were migrated. The original save is preserved.");
                    _readOnly = true;
                    return new(CompanionCollection.CreateDefault(), true, true,
                        "The existing pet save could not be read. It was preserved; companions are read-only until it is repaired. " + error);
                }
                // backupError is non-null only when a backup exists but failed to read, since
                // TryRead returns null with no error for a missing file.
                if (backupError != null)
                {
                    _readOnly = true;
                    return new(CompanionCollection.CreateDefault(), true, true, "The companion backup could not be read. It was preserved; companions are read-only until it is repaired.");
                }
                return new(CompanionCollection.CreateDefault(), false, false, null);
            }

            var value = TryRead(_path, out var readError);
            if (value != null) return Result(value, false, null);
            var backup = TryRead(_path + ".backup", out _);
            if (backup != null)
            {
                // Moving the damaged file aside lets the next Save move its temporary file into
                // place without touching the good backup.
                PreserveCorrupt();
                return Result(backup, true, "The companion save was damaged. The previous save was recovered and the damaged file was preserved.");
            }
            // The damaged file is moved aside even when the backup also failed; read-only then
            // keeps Save from writing a fresh file in its place.
            PreserveCorrupt();
            _readOnly = true;
            return new(CompanionCollection.CreateDefault(), true, true,
                "The companion collection could not be read. Its files were preserved; companions are read-only until it is repaired. " + readError);
        }
    }

    public bool Save(CompanionCollection collection)
    {
        ArgumentNullException.ThrowIfNull(collection);
        lock (_gate)
        {
            if (_readOnly || collection.Version > CompanionCollection.CurrentVersion) return false;
            if (File.Exists(_path))
            {
                // Re-reads the file just before writing; if it is now unreadable or newer, the
                // store turns read-only instead of replacing it.
                var existing = TryRead(_path, out _);
                if (existing == null || existing.Version > CompanionCollection.CurrentVersion)
                {
                    _readOnly = true;
                    return false;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A random name per call avoids clashes between temporary files, and CreateNew fails
            // instead of overwriting one.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var fileStream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(fileStream, collection, Options);
                    // Flushes to disk before the swap so the file that replaces the main save is
                    // complete.
                    fileStream.Flush(flushToDisk: true);
                }
                // File.Replace moves the old main file to .backup as it installs the new one; with
                // no main file yet, the temporary file is moved and any backup stays.
                if (File.Exists(_path)) File.Replace(temporary, _path, _path + ".backup", ignoreMetadataErrors: true);
                else File.Move(temporary, _path);
                return true;
            }
            finally
            {
                // Removes the temporary file when serialization or the swap threw; the exception
                // still reaches the caller.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    private CompanionLoadResult Result(CompanionCollection value, bool recovered, string? message)
    {
        // A newer-version save is returned as read, without Normalize, and marked read-only.
        if (value.Version > CompanionCollection.CurrentVersion)
        {
            _readOnly = true;
            return new(value, recovered, true, "This companion save belongs to a newer Kora version. The collection is preserved and cannot be changed by this version.");
        }
        // Captured before Normalize raises Version: a file with no version reads as 0 and, when no
        // other message was passed, gets the upgrade message.
        var sourceVersion = value.Version;
        value.Normalize();
        return new(value, recovered, false,
            message ?? (sourceVersion < CompanionCollection.CurrentVersion ? "The companion save was upgraded without removing companions." : null));
    }

    /// <summary>
    /// Returns null with error left null for a missing file, or null with the exception type name
    /// for the listed failure types; other exceptions propagate.
    /// </summary>
    private static CompanionCollection? TryRead(string candidate, out string? error, bool legacy = false)
    {
        error = null;
        if (!File.Exists(candidate)) return null;
        try
        {
            var info = new FileInfo(candidate);
            if (info.Length > MaximumBytes) throw new InvalidDataException("Save exceeds the collection size limit.");
            using var stream = File.OpenRead(candidate);
            using var document = JsonDocument.Parse(stream,
                new(){AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip});
            CompanionCollection value;
            // An older save may be a bare array of pets; it goes into a default collection, then
            // the raw array is used to map old field names.
            if (legacy && document.RootElement.ValueKind == JsonValueKind.Array)
            {
                value = CompanionCollection.CreateDefault();
                value.Pets = document.RootElement.Deserialize<List<CompanionPet>>(Options) ?? throw new JsonException();
                MigrateLegacyPets(value, document.RootElement);
            }
            else
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
                value = document.RootElement.Deserialize<CompanionCollection>(Options) ?? throw new JsonException();
                // The version property defaults to 1, so its absence is recorded as 0 to mark the
                // file as older.
                if (!Property(document.RootElement, "version", out _)) value.Version = 0;
                // Older object-shaped saves with a pets array get the same field migration as bare
                // arrays.
                if ((value.Version < CompanionCollection.CurrentVersion || legacy) &&
                    Property(document.RootElement, "pets", out var embeddedPets) && embeddedPets.ValueKind == JsonValueKind.Array)
                    MigrateLegacyPets(value, embeddedPets);
            }
            // Explicit JSON nulls can leave these null after deserialization, so they are reset to
            // empty before returning.
            value.Pets ??= [];
            value.Habitats ??= [];
            value.Moments ??= [];
            value.Unlocks ??= [];
            value.Settings ??= new();
            return value;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or NotSupportedException)
        {
            error = exception.GetType().Name;
            return null;
        }
    }

    private static void MigrateLegacyPets(CompanionCollection value, JsonElement pets)
    {
        var index = 0;
        foreach (var item in pets.EnumerateArray())
        {
            // Raw items and deserialized pets are paired by position; the index advances even for
            // skipped items, so the pairing stays aligned.
            if (index >= value.Pets.Count) break;
            var pet = value.Pets[index++];
            if (item.ValueKind != JsonValueKind.Object || pet == null) continue;
            // The older "species" or "color" field is used only when the newer id is missing. A
            // number maps through the catalog, or becomes "legacy-species-N" when the catalog has
            // no match. Any other kind keeps the default.
            if (!Property(item, "speciesId", out _) && Property(item, "species", out var speciesProperty))
            {
                if (speciesProperty.ValueKind == JsonValueKind.String)
                    pet.SpeciesId = speciesProperty.GetString()?.ToLowerInvariant() ?? "unknown";
                else if (speciesProperty.ValueKind == JsonValueKind.Number && speciesProperty.TryGetInt32(out var speciesValue))
                    pet.SpeciesId = CompanionCatalog.SpeciesFor((PetSpecies)speciesValue)?.Id ?? "legacy-species-" + speciesValue;
            }
            if (!Property(item, "colorId", out _) && Property(item, "color", out var colorProperty) && colorProperty.ValueKind == JsonValueKind.String)
                pet.ColorId = colorProperty.GetString() ?? pet.ColorId;
        }
    }

    private static bool Property(JsonElement value, string name, out JsonElement result)
    {
        // Case-insensitive linear search that returns the first match, in line with the
        // case-insensitive deserializer options.
        foreach (var property in value.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) { result = property.Value; return true; }
        result = default;
        return false;
    }

    private void PreserveCorrupt()
    {
        if (!File.Exists(_path)) return;
        try
        {
            // A UTC timestamp plus a Guid gives each preserved copy its own name; if the move
            // fails, the damaged file stays where it is.
            File.Move(_path, _path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
