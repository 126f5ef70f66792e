/*
 * Parses a configured path pattern, where a trailing "*" means prefix matching, and tests request
 * paths against it.
 */
namespace Oblatix.ManicTime.Server.Logging;

public record RequestMatcherPath(string Path, string? StartsWithPath)
{
    public static RequestMatcherPath Parse(string path) {
        if (path.Length > 0 && path[^1] == '*') {
            return new RequestMatcherPath(path[..^1].TrimEnd('/'), path[..^1]);
        }

        return new RequestMatcherPath(path.TrimEnd('/'), null);
    }

    public bool Matches(string path) {
        return Path == path || (StartsWithPath is not null && path.StartsWith(StartsWithPath));
    }
};
