/*
 * Mutable state for adopted pets, user habitats with placed decorations, recorded moments and
 * companion settings, shaped for System.Text.Json. Species and habitat kind are stored as catalog
 * string ids, and the enum properties translate through CompanionCatalog without being serialized.
 * The JsonExtensionData dictionaries capture properties the classes do not declare, so those
 * properties survive a read and write.
 */
using System.Text.Json.Serialization;
namespace VelleDex.Core;

public sealed class CompanionPersonality
{
    /// <summary>
    /// Traits start at 0.5; nothing here bounds them.
    /// </summary>
    public double Curiosity { get; set; } = 0.5;
    public double Playfulness { get; set; } = 0.5;
    public double Sociability { get; set; } = 0.5;
}
public sealed class CompanionPet
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Companion";
    public string SpeciesId { get; set; } = "cat";
    /// <summary>
    /// Reads and writes go through SpeciesId. An id with no catalog entry reads as Unknown, and
    /// assigning a species without an entry, Unknown included, stores "unknown", which reads back
    /// as Unknown.
    /// </summary>
    [JsonIgnore] public PetSpecies Species {
        get => CompanionCatalog.SpeciesFor(SpeciesId)?.Species ?? PetSpecies.Unknown;
        set => SpeciesId = CompanionCatalog.SpeciesFor(value)?.Id ?? "unknown";
    }
    public string ColorId { get; set; } = "cream";
    public Guid HabitatId { get; set; }
    public double Bond { get; set; }
    public CompanionPersonality Personality { get; set; } = new();
    public List<string> Favorites { get; set; } = [];
    public List<string> Discoveries { get; set; } = [];
    public DateTimeOffset AdoptedAt { get; set; }
    public DateTimeOffset LastBondAt { get; set; }
    public string BondDay { get; set; } = "";
    public double BondEarnedToday { get; set; }
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
public sealed class CompanionDecoration
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ContentId { get; set; } = "box";
    public CompanionPoint Position { get; set; }
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
public sealed class CompanionHabitat
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Cozy nook";
    public string KindId { get; set; } = "nook";
    /// <summary>
    /// Mirrors CompanionPet.Species against the habitat catalog: an unmatched KindId reads as
    /// Unknown, and an unmatched kind writes "unknown".
    /// </summary>
    [JsonIgnore] public HabitatKind Kind {
        get => CompanionCatalog.HabitatFor(KindId)?.Kind ?? HabitatKind.Unknown;
        set => KindId = CompanionCatalog.HabitatFor(value)?.Id ?? "unknown";
    }
    public List<CompanionDecoration> Decorations { get; set; } = [];
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
public sealed class CompanionMoment
{
    public Guid PetId { get; set; }
    public string Id { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string PetName { get; set; } = "";
    public string SpeciesId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string IllustrationId { get; set; } = "";
    public string UnlockId { get; set; } = "";
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
public sealed class CompanionSettings
{
    public bool Enabled { get; set; } = true;
    public bool ShowBesideIsland { get; set; } = true;
    public bool AutoVisits { get; set; }
    public string Activity { get; set; } = "Balanced";
    public bool Sounds { get; set; }
    public string Size { get; set; } = "Small";
    public double AllowedWidth { get; set; } = 360;
    public double AllowedHeight { get; set; } = 200;
    public Guid? PinnedHabitatId { get; set; }
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
    /// <summary>
    /// Resets out-of-range values in place. Activity and Size must match a listed string exactly,
    /// case included, or they fall back to Balanced and Small; null also falls back. Sizes are
    /// clamped, so a width of 50 becomes 100 and 2000 becomes 1200, while NaN or infinity restores
    /// the default of 360 or 200.
    /// </summary>
    public void Normalize()
    {
        if (Activity is not ("Quiet" or "Balanced" or "Playful")) Activity = "Balanced";
        if (Size is not ("Small" or "Medium" or "Large")) Size = "Small";
        AllowedWidth = double.IsFinite(AllowedWidth) ? Math.Clamp(AllowedWidth, 100, 1200) : 360;
        AllowedHeight = double.IsFinite(AllowedHeight) ? Math.Clamp(AllowedHeight, 80, 800) : 200;
    }
}
