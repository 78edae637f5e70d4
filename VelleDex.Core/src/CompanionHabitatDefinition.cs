/*
 * Immutable record naming a habitat and its dry regions, water regions and starter decorations.
 */
using System.Collections.Generic;

namespace VelleDex.Core
{
    /// <summary>
    /// Record equality compares list properties with their own Equals, not element by element.
    /// </summary>
    public sealed record CompanionHabitatDefinition(string Id, HabitatKind Kind, string Name, IReadOnlyList<CompanionRect> DryRegions, IReadOnlyList<CompanionRect> WaterRegions, IReadOnlyList<CompanionStarterDecoration> StarterDecorations);
}
