/*
 * Holds a party slot's bounds, its name bounds, and whether its name is readable.
 */
using System.Drawing;

namespace RallaLia.Party;

public sealed record PartySlot(Rectangle Bounds, Rectangle NameBounds)
{
    public bool CanReadName { get; init; } = true;
}
