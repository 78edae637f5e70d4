using System.Text.Json.Serialization;

namespace VelleDex.Core;

/// <summary>A point in habitat coordinates; saved as part of the companion collection.</summary>
public readonly record struct CompanionPoint(double X, double Y)
{
    /// <summary>Both coordinates are real numbers. Derived, so it is not saved.</summary>
    [JsonIgnore] public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);

    public double DistanceTo(CompanionPoint other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}

/// <summary>A rectangle in habitat coordinates; its edges count as inside.</summary>
public readonly record struct CompanionRect(double X, double Y, double Width, double Height)
{
    public double Bottom => Y + Height;

    public bool Contains(CompanionPoint p) => p.X >= X && p.X <= X + Width && p.Y >= Y && p.Y <= Bottom;

    /// <summary>The point inside the rectangle nearest to <paramref name="p"/>.</summary>
    public CompanionPoint Clamp(CompanionPoint p) => new(Math.Clamp(p.X, X, X + Width), Math.Clamp(p.Y, Y, Bottom));
}

/// <summary>One species in the catalog: its colours, its walking and running speeds, and what it plays.</summary>
public sealed record CompanionSpeciesDefinition(
    string Id, PetSpecies Species, string Name, IReadOnlyList<string> ColorIds,
    double WalkSpeed, double RunSpeed, string PlayActivity, string DefaultName);

/// <summary>A decoration a new habitat starts with, by catalog id.</summary>
public sealed record CompanionStarterDecoration(string ContentId, CompanionPoint Position);
