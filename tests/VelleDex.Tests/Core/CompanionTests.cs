/*
 * Exercises the companion model in three layers. The first is the static catalog of species,
 * habitats and placement rectangles. The second is the in-memory repair that Normalize performs on
 * a loaded collection. The third is the file store, which saves, keeps a backup, recovers,
 * migrates the legacy pets.json and refuses to overwrite. The store tests each work in a temporary
 * folder that Dispose deletes.
 */
using System.Text.Json.Nodes;
using VelleDex.Core;

namespace VelleDex.Tests.Core;

public class CompanionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and no files
    /// carry over between them.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("companions").FullName;
    string SavePath => Path.Combine(_dir, "companions.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void CompanionCatalog_matches_species_to_habitats_and_keeps_pets_inside()
    {
        // A species outside its habitats is incompatible, and so is an Unknown species or habitat.
        Assert.False(CompanionCatalog.Compatible(PetSpecies.Fish, HabitatKind.CozyNook));
        Assert.True(CompanionCatalog.Compatible(PetSpecies.Fish, HabitatKind.Aquarium));
        Assert.True(CompanionCatalog.Compatible(PetSpecies.Turtle, HabitatKind.Garden));
        Assert.False(CompanionCatalog.Compatible(PetSpecies.Unknown, HabitatKind.Garden));
        Assert.False(CompanionCatalog.Compatible(PetSpecies.Cat, HabitatKind.Unknown));

        Assert.Equal([new(12, 10, 296, 25), new(12, 35, 296, 113)], CompanionCatalog.Regions(PetSpecies.Turtle, HabitatKind.Aquarium));
        Assert.Empty(CompanionCatalog.Regions(PetSpecies.Unknown, HabitatKind.Garden));
        Assert.Equal([new CompanionRect(24, 45, 272, 93)], CompanionCatalog.MovementRegions(PetSpecies.Fish, HabitatKind.Aquarium));
        Assert.Equal([new CompanionRect(22, 28, 276, 48)], CompanionCatalog.MovementRegions(PetSpecies.Cat, HabitatKind.PondGarden));

        // An outside point is pulled into the allowed area, so (0, 0) in the nook ends at (22,
        // 40). A point already inside, like the dog's (100, 90), stays as it is.
        Assert.Equal(new CompanionPoint(22, 40), CompanionCatalog.ClampToHabitat(PetSpecies.Cat, HabitatKind.CozyNook, new(0, 0)));
        Assert.Equal(new CompanionPoint(100, 90), CompanionCatalog.ClampToHabitat(PetSpecies.Dog, HabitatKind.Garden, new(100, 90)));
        // A turtle below the pond's bank goes to the water, the nearer of its two regions.
        Assert.Equal(new CompanionPoint(150, 148), CompanionCatalog.ClampToHabitat(PetSpecies.Turtle, HabitatKind.PondGarden, new(150, 159)));
        // An incompatible pairing falls back to (160, 120), the same point Normalize gives a
        // decoration with a NaN coordinate.
        Assert.Equal(new CompanionPoint(160, 120), CompanionCatalog.ClampToHabitat(PetSpecies.Fish, HabitatKind.Garden, new(5, 5)));

        // Decoration ids match in any case, and the 40 by 24 box sits centred above its anchor.
        // Left is 64 − 40/2 = 44 and top is 126 − 24 = 102.
        Assert.Equal(new CompanionRect(44, 102, 40, 24), CompanionCatalog.DecorationFor("BOX")!.Bounds(new(64, 126)));
    }

    [Fact]
    public void CompanionCollection_CreateDefault_and_Normalize_repair_a_loaded_collection()
    {
        var fresh = CompanionCollection.CreateDefault();
        Assert.Equal(["nook", "garden", "aquarium", "pond"], fresh.Habitats.Select(h => h.KindId));
        Assert.Equal(new CompanionPoint(64, 126), fresh.Habitats[0].Decorations[0].Position);

        var nook = fresh.Habitats[0];
        nook.Decorations[0].Position = new(double.NaN, 3);
        // The fish and the twin share one Id and both sit in the nook. This gives Normalize
        // duplicates, a blank name, out-of-range bond values and a wrong habitat to repair.
        var fish = new CompanionPet { Name = "\t\n", SpeciesId = "fish", HabitatId = nook.Id, Bond = 400, BondEarnedToday = double.NaN };
        var twin = new CompanionPet { Id = fish.Id, SpeciesId = "cat", HabitatId = nook.Id, Favorites = ["box", "box", " "] };
        // Fed in at once: version 0, three missing habitats, two moments with one Id, an unknown
        // size, a small width, a NaN height and a SelectedPetId that matches no pet.
        var value = new CompanionCollection
        {
            Version = 0, Pets = [fish, twin], Habitats = [nook],
            Moments = [new() { PetId = twin.Id, Id = "cat-box", UnlockId = "yarn" }, new() { PetId = twin.Id, Id = "cat-box" }],
            Settings = new() { Size = "Huge", AllowedWidth = 50, AllowedHeight = double.NaN }, SelectedPetId = Guid.NewGuid(),
        };
        value.Normalize();

        // The three missing default habitats are added back next to the loaded nook.
        Assert.Equal(4, value.Habitats.Count);
        Assert.Equal(new CompanionPoint(160, 120), nook.Decorations[0].Position);
        // A whitespace name becomes the species' default name. Bond 400 is clamped to 100, and a
        // NaN BondEarnedToday becomes 0.
        Assert.Equal("Bubbles", fish.Name);
        Assert.Equal((100.0, 0.0), (fish.Bond, fish.BondEarnedToday));
        // The fish cannot live in the nook, so it moves to the aquarium, while the cat keeps its
        // habitat.
        Assert.Equal(value.Habitats.Single(h => h.Kind == HabitatKind.Aquarium).Id, fish.HabitatId);
        // The second pet that holds the shared Id gets a new one.
        Assert.NotEqual(fish.Id, twin.Id);
        Assert.Equal(nook.Id, twin.HabitatId);
        // Favorites lose the duplicate and the blank entry.
        Assert.Equal(["box"], twin.Favorites);
        // Moments with the same Id collapse into one, and its UnlockId ends up in the collection's
        // Unlocks.
        Assert.Single(value.Moments);
        Assert.Equal(["cat-box"], fish.Discoveries);   // the shared id stays with the first pet
        Assert.Equal(["yarn"], value.Unlocks);
        // An unknown SelectedPetId falls back to the first pet.
        Assert.Equal(fish.Id, value.SelectedPetId);
        Assert.Equal(("Small", 100.0, 200.0), (value.Settings.Size, value.Settings.AllowedWidth, value.Settings.AllowedHeight));
        Assert.Equal(CompanionCollection.CurrentVersion, value.Version);
    }

    [Fact]
    public void CompanionStore_saves_loads_and_recovers_from_the_backup()
    {
        var store = new CompanionStore(SavePath);
        // A missing save file loads with no recovery, no read-only flag and no message.
        Assert.Equal((false, false, null), Outcome(store.Load()));

        var first = CompanionCollection.CreateDefault();
        first.Pets.Add(new CompanionPet { Name = "Mochi" });
        first.Habitats[0].Decorations[0].Position = new(70.5, 120);
        Assert.True(store.Save(first));
        first.Pets[0].Name = "Pip";
        // The second save leaves the first one on disk as the .backup copy, which is why recovery
        // below finds Mochi.
        Assert.True(store.Save(first));
        Assert.True(File.Exists(SavePath + ".backup"));

        var loaded = new CompanionStore(SavePath).Load();
        Assert.Equal((false, false, null), Outcome(loaded));
        Assert.Equal("Pip", loaded.Collection.Pets.Single().Name);
        Assert.Equal(new CompanionPoint(70.5, 120), loaded.Collection.Habitats[0].Decorations[0].Position);

        File.WriteAllText(SavePath, "{ broken");
        // With the main file broken, Load reads the backup and renames the bad file with an
        // invalid- suffix. No main file exists until the next save.
        var recovered = store.Load();
        Assert.Equal((true, false), (recovered.Recovered, recovered.ReadOnly));
        Assert.Equal("Mochi", recovered.Collection.Pets.Single().Name);
        Assert.False(File.Exists(SavePath));
        Assert.Single(Directory.GetFiles(_dir, "companions.json.invalid-*"));
    }

    [Fact]
    public void CompanionStore_turns_read_only_when_nothing_can_be_read()
    {
        // '[]' parses as JSON but not as a collection. With no backup to fall back on, Load
        // reports the JsonException and the store then refuses to save.
        File.WriteAllText(SavePath, "[]");
        var store = new CompanionStore(SavePath);
        var result = store.Load();
        Assert.Equal((true, true), (result.Recovered, result.ReadOnly));
        Assert.Contains("JsonException", result.Message);
        Assert.False(store.Save(CompanionCollection.CreateDefault()));
    }

    [Fact]
    public void CompanionStore_migrates_a_legacy_pets_array_and_keeps_the_original()
    {
        var legacy = Path.Combine(_dir, "pets.json");
        // Species arrive as a number, a name and null, and are expected to become fish, dog and
        // cat. A missing color becomes cream.
        File.WriteAllText(legacy, """[{ "name": "Bubbles", "species": 3, "color": "gold" }, { "name": "Rex", "species": "Dog" }, { "name": "Tom", "species": null }]""");
        var store = new CompanionStore(SavePath);
        var result = store.Load();

        Assert.Equal((false, false), (result.Recovered, result.ReadOnly));
        Assert.StartsWith("Existing companions were migrated", result.Message);
        var pets = result.Collection.Pets;
        Assert.Equal([("fish", "gold"), ("dog", "cream"), ("cat", "cream")], pets.Select(p => (p.SpeciesId, p.ColorId)));
        Assert.Equal(result.Collection.Habitats.Single(h => h.Kind == HabitatKind.Aquarium).Id, pets[0].HabitatId);
        Assert.True(store.Save(result.Collection));
        // Saving in the new format leaves pets.json in place.
        Assert.True(File.Exists(legacy));
    }

    [Fact]
    public void CompanionStore_never_writes_over_a_newer_save()
    {
        // The save claims a version above the current one and carries an unknown 'wings' field.
        var newer = JsonNode.Parse("""{ "version": 9, "pets": [{ "name": "Future", "wings": 2 }], "habitats": [] }""")!;
        File.WriteAllText(SavePath, newer.ToJsonString());
        var store = new CompanionStore(SavePath);
        var result = store.Load();

        // The newer collection comes back as it was read, not normalised: it keeps version 9 and
        // no habitats, and Save refuses it.
        Assert.True(result.ReadOnly);
        Assert.Equal(9, result.Collection.Version);
        Assert.Empty(result.Collection.Habitats);
        Assert.False(store.Save(CompanionCollection.CreateDefault()));
        // The file on disk still matches the written text exactly.
        Assert.Equal(newer.ToJsonString(), File.ReadAllText(SavePath));
    }

    static (bool, bool, string?) Outcome(CompanionLoadResult result) => (result.Recovered, result.ReadOnly, result.Message);
}
