/*
 * Navigation tree nodes plus helpers that flatten a tree and collect its routes.
 */
namespace TELTATRO.Blicks.Contracts;

public record BlickNavItem(
    string Label,
    string? Route = null,
    string? Icon = null,
    IReadOnlyList<BlickNavItem>? Children = null)
{
    /// <summary>
    /// A node is a group only when it has no route and at least one child.
    /// </summary>
    public bool IsGroup => Route is null && Children is { Count: > 0 };
}

public static class BlickNavItemExtensions
{
    /// <summary>
    /// Walks the tree in pre-order, so each item comes before its descendants at every depth.
    /// </summary>
    public static IEnumerable<BlickNavItem> Flatten(this IEnumerable<BlickNavItem> items)
        => items.SelectMany(item => new[] { item }.Concat(item.Children?.Flatten() ?? []));

    public static IEnumerable<string> Routes(this IEnumerable<BlickNavItem> items)
        => items.Flatten().Where(item => item.Route is not null).Select(item => item.Route!);
}
