/*
 * Static catalog of companion species, habitat kinds and decorations, plus the geometry that keeps
 * a pet inside its habitat. Each habitat is a set of dry and water rectangles in a fixed 320 by
 * 160 space. A species decides which rectangles it may use: fish use water, cats and dogs use dry,
 * and turtles use both. Regions picks those rectangles, MovementRegions shrinks them into usable
 * areas, and ClampToHabitat pulls a point back into one of those areas.
 */
namespace VelleDex.Core;

public sealed record CompanionDecorationDefinition(
    string Id, string Name, double Width, double Height,
    CompanionSurface Surface,
    IReadOnlyList<HabitatKind> Habitats,
    string? UnlockId = null)
{
    /// <summary>
    /// Places the decoration so the point is the middle of its lower edge, with left at X minus
    /// half the width and top at Y minus the full height; the box (40 by 24) at (64, 126) gives a
    /// rectangle at (44, 102).
    /// </summary>
    public CompanionRect Bounds(CompanionPoint p)
        => new CompanionRect(p.X - Width / 2, p.Y - Height, Width, Height);
}
public static class CompanionCatalog
{
    public const double HabitatWidth = 320, HabitatHeight = 160;
    public static IReadOnlyList<CompanionSpeciesDefinition> Species { get; } =
    [
        new("cat", PetSpecies.Cat, "Cat", ["cream", "cocoa", "slate"], 62, 105, "Yarn chase", "Mochi"),
        new("dog", PetSpecies.Dog, "Dog", ["cream", "cocoa", "slate"], 68, 110, "Gentle fetch", "Pip"),
        new("turtle", PetSpecies.Turtle, "Turtle", ["moss", "mint", "amber"], 18, 26, "Leaf trail", "Clover"),
        new("fish", PetSpecies.Fish, "Fish", ["coral", "gold", "pearl"], 32, 48, "Bubble trail", "Bubbles"),
    ];
    /// <summary>
    /// Each habitat lists its dry regions, then its water regions, then default decoration spots
    /// keyed by decoration id. The nook and garden have no water regions, so Compatible rejects
    /// fish for them.
    /// </summary>
    public static IReadOnlyList<CompanionHabitatDefinition> Habitats { get; } =
    [
        new("nook", HabitatKind.CozyNook, "Cozy nook", [new(12, 40, 296, 108)], [],
            [new("box", new(64, 126)), new("cushion", new(160, 132)), new("scratching-post", new(255, 112))]),
        new("garden", HabitatKind.Garden, "Garden", [new(12, 40, 296, 108)], [],
            [new("ball", new(100, 130)), new("flowers", new(250, 120)), new("shade", new(54, 104))]),
        new("aquarium", HabitatKind.Aquarium, "Aquarium", [new(12,10,296,25)], [new(12,35,296,113)],
            [new("plant", new(55, 138)), new("cave", new(252, 138)), new("arch", new(161, 137)), new("feeding-spot", new(170, 55))]),
        new("pond", HabitatKind.PondGarden, "Pond garden", [new(12,18,296,58)], [new(34,76,252,72)],
            [new("basking-rock", new(83, 70)), new("lamp", new(250, 70)), new("leaves", new(87, 134)), new("shelter", new(170, 71))]),
    ];
    /// <summary>
    /// This list holds every habitat kind, water ones included, so decorations that use it fit in
    /// all four habitats.
    /// </summary>
    private static readonly HabitatKind[] DryHabitats = [HabitatKind.CozyNook, HabitatKind.Garden, HabitatKind.Aquarium, HabitatKind.PondGarden];
    private static readonly HabitatKind[] WaterHabitats = [HabitatKind.Aquarium, HabitatKind.PondGarden];
    public static IReadOnlyList<CompanionDecorationDefinition> Decorations { get; } =
    [
        new("box","Little box",40,24,CompanionSurface.Dry,DryHabitats),
        new("cushion","Cushion",42,14,CompanionSurface.Dry,DryHabitats),
        new("scratching-post","Scratching post",24,42,CompanionSurface.Dry,[HabitatKind.CozyNook,HabitatKind.Garden]),
        new("ball","Ball",16,16,CompanionSurface.Dry,DryHabitats),
        new("flowers","Flowers",30,30,CompanionSurface.Dry,[HabitatKind.Garden,HabitatKind.PondGarden]),
        new("shade","Shade tree",46,54,CompanionSurface.Dry,[HabitatKind.Garden]),
        new("plant","Water plant",28,52,CompanionSurface.Water,WaterHabitats),
        new("cave","Pebble cave",46,32,CompanionSurface.Water,WaterHabitats),
        new("arch","Stone arch",42,44,CompanionSurface.Water,WaterHabitats),
        new("feeding-spot","Feeding spot",22,12,CompanionSurface.Water,WaterHabitats),
        new("basking-rock","Basking rock",38,24,CompanionSurface.Dry,[HabitatKind.PondGarden,HabitatKind.Garden]),
        new("lamp","Garden lamp",20,42,CompanionSurface.Dry,[HabitatKind.PondGarden,HabitatKind.Garden]),
        new("leaves","Floating leaves",32,18,CompanionSurface.Water,WaterHabitats),
        new("shelter","Sheltered spot",38,36,CompanionSurface.Dry,[HabitatKind.PondGarden,HabitatKind.Garden,HabitatKind.CozyNook]),
        new("yarn","Yarn basket",24,20,CompanionSurface.Dry,DryHabitats,UnlockId: "cat-box"),
        new("rosette","Flower rosette",22,18,CompanionSurface.Dry,DryHabitats,UnlockId: "dog-fetch"),
        new("lotus","Lotus flower",26,18,CompanionSurface.Water,WaterHabitats,UnlockId: "turtle-bask"),
        new("bubble-lantern","Bubble lantern",20,30,CompanionSurface.Water,WaterHabitats,UnlockId: "fish-arch"),
    ];
    public static CompanionSpeciesDefinition? SpeciesFor(PetSpecies species) => Species.FirstOrDefault(x => x.Species == species);
    /// <summary>
    /// String lookups ignore case, so "Cat" finds the cat entry; an unknown or null id yields null.
    /// </summary>
    public static CompanionSpeciesDefinition? SpeciesFor(string id) => Species.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    public static CompanionHabitatDefinition? HabitatFor(HabitatKind kind) => Habitats.FirstOrDefault(x => x.Kind == kind);
    public static CompanionHabitatDefinition? HabitatFor(string id) => Habitats.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    public static CompanionDecorationDefinition? DecorationFor(string id) => Decorations.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns false for Unknown or an uncatalogued kind. Any species other than fish and turtle
    /// needs a dry region. With this catalog, fish fit only the aquarium and pond, while cats, dogs
    /// and turtles fit all four habitats.
    /// </summary>
    public static bool Compatible(PetSpecies species, HabitatKind kind)
    {
        var h = HabitatFor(kind);
        if (h is null || species == PetSpecies.Unknown) return false;
        return species switch
        {
            PetSpecies.Fish => h.WaterRegions.Count > 0,
            PetSpecies.Turtle => h.DryRegions.Count + h.WaterRegions.Count > 0,
            _ => h.DryRegions.Count > 0
        };
    }
    /// <summary>
    /// Turtles get dry regions first, then water regions. Species other than the four named,
    /// Unknown included, get an empty list.
    /// </summary>
    public static IReadOnlyList<CompanionRect> Regions(PetSpecies species, HabitatKind kind)
    {
        var h = HabitatFor(kind);
        if (h is null) return [];
        return species switch
        {
            PetSpecies.Fish => h.WaterRegions,
            PetSpecies.Turtle => h.DryRegions.Concat(h.WaterRegions).ToArray(),
            PetSpecies.Cat or PetSpecies.Dog => h.DryRegions,
            _ => []
        };
    }
    /// <summary>
    /// A point inside any movement region is returned unchanged. Otherwise the point is clamped
    /// into each region and the nearest result wins; OrderBy keeps list order on ties. With no
    /// regions, the fallback is (160, 120).
    /// </summary>
    public static CompanionPoint ClampToHabitat(PetSpecies species, HabitatKind kind, CompanionPoint point)
    {
        var regions = MovementRegions(species, kind);
        if (regions.Count==0) return new(HabitatWidth / 2, 120);
        if (regions.Any(x=>x.Contains(point))) return point;
        return regions.Select(x=>x.Clamp(point)).OrderBy(x=>x.DistanceTo(point)).First();
    }
    public static IReadOnlyList<CompanionRect> MovementRegions(PetSpecies species, HabitatKind kind)
        => Regions(species, kind).Select(region => {
            // Each region loses 10 units per side (12 for fish). For cats and dogs the top moves
            // down to at least 28, and for turtles to at least 22. Fish keep 10 units off the top
            // and bottom. Height is floored at 1 and Y takes the smaller of top and bottom, so an
            // inverted region collapses to a one-unit strip. A fish in water region (12, 35, 296,
            // 113) with Bottom 148 gets (24, 45, 272, 93).
            var inset = species == PetSpecies.Fish ? 12 : 10;
            var top = species == PetSpecies.Fish ? region.Y + 10 : Math.Max(region.Y, species is PetSpecies.Cat or PetSpecies.Dog ? 28 : 22);
            var bottom = region.Bottom - (species == PetSpecies.Fish ? 10 : 0);
            return new CompanionRect(region.X + inset, Math.Min(top, bottom), region.Width - inset * 2, Math.Max(1, bottom - top));
        }).ToArray();
}
