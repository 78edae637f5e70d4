// A few Core jobs on sample input, printed as they come back.
using VelleDex.Core;

Console.WriteLine($"WMO code 61 by night: {Weather.Describe(61, day: false)}");
Console.WriteLine($"HUD: {HudFormat.Compact(1_250_000)} words, {HudFormat.Saved(TimeSpan.FromMinutes(95))} saved, {HudFormat.Elapsed(TimeSpan.FromSeconds(3725))} elapsed");
// With no favourites, this steps from the current output to the next listed one.
Console.WriteLine($"Next output after the speakers: {AudioDevices.Next([], [new("speakers"), new("headset")], "speakers")?.Id}");
Console.WriteLine($"Brightness 60% on a panel with steps 0, 40, 70, 100: {BrightnessRange.Wmi([0, 40, 70, 100]).FromPercent(60)}");
Console.WriteLine($"Hotkey: {VoiceBindingText.Display(VoiceBindingText.Compose(true, true, false, false, "space"))}");
// Find gives null for an unknown code; "en" is in the list.
var english = TranslationLanguages.Find("en")!;
Console.WriteLine($"Translate \"Bonjour tout le monde\" into English? {TranslationGate.Check("Bonjour tout le monde", new("fr", 0.93), english)}");
Console.WriteLine($"Translate \"x = f(a); y = g(b);\"? {TranslationGate.Check("x = f(a); y = g(b);", new("en", 0.99), english)}");
Console.WriteLine($"A fish dropped at (0, 0) in the aquarium swims to {CompanionCatalog.ClampToHabitat(PetSpecies.Fish, HabitatKind.Aquarium, new(0, 0))}");
// # stands where a path separator would be. The entry with a non-zero third value is not listed.
Console.WriteLine($"Microphone in use by: {string.Join(", ", MicUsage.ActiveApps([("C:#Apps#Recorder.exe", 5, 0), ("Vendor.Notes_abc", 3, 0), ("C:#Apps#Old.exe", 5, 9)]))}");
