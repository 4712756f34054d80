/*
 * Filters users with a trimmed, case-insensitive substring match on name, identity or reported
 * version. It then orders them by name, email and uid, so ties always sort the same way.
 */
namespace EvriTor.Core.Admin;

public static class AdminUserDirectory
{
    public static IReadOnlyList<AdminUser> SearchAndSort(IEnumerable<AdminUser> users, string? search)
    {
        string query = search?.Trim() ?? "";
        return [.. users
            .Where(user => query.Length == 0
                || user.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || user.Identity.Contains(query, StringComparison.OrdinalIgnoreCase)
                || user.ReportedVersion.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(user => user.Name, StringComparer.InvariantCultureIgnoreCase)
            .ThenBy(user => user.Email?.Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(user => user.Uid, StringComparer.Ordinal)];
    }
}
