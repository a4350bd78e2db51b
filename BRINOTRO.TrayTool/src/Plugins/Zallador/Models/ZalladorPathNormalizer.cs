using System.Text;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>
/// Lexical path normalization for the origin-policy prefix comparison — decodes percent-escapes,
/// resolves "." and "..", collapses empty segments. Pure (no I/O, no environment).
/// </summary>
internal static class ZalladorPathNormalizer
{
    public static string Normalize(string absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath))
        {
            return "/";
        }

        var current = absolutePath;
        try
        {
            // Up to three decode passes turn "%252e" into "%2e" and then ".". The loop stops early
            // once a pass changes nothing.
            for (var round = 0; round < 3; round++)
            {
                var decoded = Uri.UnescapeDataString(current);
                if (string.Equals(decoded, current, StringComparison.Ordinal)) break;
                current = decoded;
            }
        }
        catch
        {
            // a malformed escape leaves the path as decoded so far.
        }

        // Backslashes become separators only after decoding, so an escaped backslash also splits
        // segments.
        current = current.Replace('\\', '/');

        var stack = new List<string>();
        var builder = new StringBuilder(current.Length);
        // Walk every segment split by "/", skipping empty and "." segments.
        foreach (var seg in current.Split('/'))
        {
            if (seg.Length == 0 || seg == ".")
            {
                continue;
            }

            if (seg == "..")
            {
                // A ".." at the root is dropped, so "/../a" becomes "/a" and the result never
                // climbs above root.
                if (stack.Count > 0)
                {
                    stack.RemoveAt(stack.Count - 1);
                }

                continue;
            }

            stack.Add(seg);
        }

        // The result always starts with exactly one "/".
        builder.Append('/');
        for (var i = 0; i < stack.Count; i++)
        {
            builder.Append(stack[i]);
            if (i < stack.Count - 1)
            {
                builder.Append('/');
            }
        }

        // Preserve a trailing separator only when the decoded path had one.
        if (current.Length > 1 && current.EndsWith('/') &&
            builder.Length > 1 && builder[builder.Length - 1] != '/')
        {
            // For example, "/a/./b/../c//" normalizes to "/a/c/". The root "/" never gets a second
            // slash.
            builder.Append('/');
        }

        return builder.ToString();
    }
}
