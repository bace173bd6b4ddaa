/*
 * Keeps named utilities, each with a list of compile entries in the order they were added, plus
 * optional metadata merged per name. Static wraps a parameterless builder so that it fits the same
 * compile delegate as Functional entries, which receive the parsed candidate. GetOrCreate records
 * each name the first time it is seen, and Names exposes that order. Metadata attaches only to a
 * name already registered, so SetMetadata must come after Static or Functional.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;

namespace JalleDor.Tailwind.Compilation;

// Utility metadata, compile entries and the registry that holds them.
// Functional utilities receive the parsed candidate and resolve their own
// values. Registration order of the names is preserved.

internal sealed class UtilityMetadata
{
    public string[] ThemeKeys = Array.Empty<string>();
    public bool SupportsNegative;
    public bool SupportsFractions;
    public bool HasBareValue;
    public bool SupportsOpacity;
    public List<string>? StaticValueNames;
}

internal sealed class UtilityEntry
{
    public UtilityKind Kind;
    public UtilityCompileFn CompileFn;
}

// Maps production root → ordered compile entries. Multiple registrations
// for the same root produce multiple entries in registration order.
internal sealed class UtilityRegistry
{
    private readonly Dictionary<string, List<UtilityEntry>> _utilities = new(StringComparer.Ordinal);
    private readonly List<string> _order = new();
    private readonly Dictionary<string, UtilityMetadata> _metadata = new(StringComparer.Ordinal);

    // Static utility: one compile fn, no value resolution.
    public void Static(string name, Func<List<AstNode>> compileFn)
    {
        // The lambda drops the candidate argument, so it never reaches compileFn.
        GetOrCreate(name).Add(new UtilityEntry
        {
            Kind = UtilityKind.Static,
            CompileFn = _ => compileFn(),
        });
    }

    public void Functional(string name, UtilityCompileFn compileFn)
    {
        GetOrCreate(name).Add(new UtilityEntry
        {
            Kind = UtilityKind.Functional,
            CompileFn = compileFn,
        });
    }

    /// <summary>
    /// Only a new name is appended to _order, so registering a name twice adds a second entry but
    /// no duplicate in Names.
    /// </summary>
    private List<UtilityEntry> GetOrCreate(string name)
    {
        if (!_utilities.TryGetValue(name, out List<UtilityEntry>? entries))
        {
            entries = new List<UtilityEntry>(1);
            _utilities[name] = entries;
            _order.Add(name);
        }
        return entries;
    }

    /// <summary>
    /// True when any entry under the name has the given kind; a name registered both ways answers
    /// true for each.
    /// </summary>
    public bool Has(string name, UtilityKind kind)
    {
        if (!_utilities.TryGetValue(name, out List<UtilityEntry>? entries))
        {
            return false;
        }
        foreach (UtilityEntry entry in entries)
        {
            if (entry.Kind == kind)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shared by every miss in Get; callers must not add to it, or every unknown name would show
    /// that entry. On a hit, Get returns the stored list itself.
    /// </summary>
    private static readonly List<UtilityEntry> s_empty = new(0);

    public List<UtilityEntry> Get(string name)
    {
        return _utilities.TryGetValue(name, out List<UtilityEntry>? entries) ? entries : s_empty;
    }

    /// <summary>
    /// The break yields each name at most once per kind; the order follows the dictionary's
    /// enumeration, not the order kept by Names.
    /// </summary>
    public IEnumerable<string> Keys(UtilityKind kind)
    {
        foreach (KeyValuePair<string, List<UtilityEntry>> pair in _utilities)
        {
            foreach (UtilityEntry entry in pair.Value)
            {
                if (entry.Kind == kind)
                {
                    yield return pair.Key;
                    break;
                }
            }
        }
    }

    public IReadOnlyList<string> Names => _order;

    public void SetMetadata(string name, UtilityMetadata meta)
    {
        // Null metadata or an unregistered name is dropped without notice.
        if (meta == null || !_utilities.ContainsKey(name))
        {
            return;
        }

        if (!_metadata.TryGetValue(name, out UtilityMetadata? existing))
        {
            // The first metadata object is stored as given, so later merges change that caller's
            // object.
            _metadata[name] = meta;
            return;
        }

        // Metadata merged across registrations; booleans | themeKeys union | staticValues append.
        existing.SupportsNegative |= meta.SupportsNegative;
        existing.SupportsFractions |= meta.SupportsFractions;
        existing.HasBareValue |= meta.HasBareValue;
        existing.SupportsOpacity |= meta.SupportsOpacity;
        if (meta.ThemeKeys.Length != 0)
        {
            existing.ThemeKeys = MergeKeys(existing.ThemeKeys, meta.ThemeKeys);
        }
        if (meta.StaticValueNames != null)
        {
            existing.StaticValueNames ??= new List<string>();
            foreach (string key in meta.StaticValueNames)
            {
                if (!existing.StaticValueNames.Contains(key))
                {
                    existing.StaticValueNames.Add(key);
                }
            }
        }
    }

    public UtilityMetadata? GetMetadata(string name)
    {
        return _metadata.TryGetValue(name, out UtilityMetadata? m) ? m : null;
    }

    /// <summary>
    /// Keeps left in order and appends the keys from right that are not yet present: [spacing, a]
    /// with [a, b] gives [spacing, a, b]. Duplicates already inside left are kept.
    /// </summary>
    private static string[] MergeKeys(string[] left, string[] right)
    {
        List<string> merged = new(left.Length + right.Length);
        foreach (string k in left)
        {
            merged.Add(k);
        }
        foreach (string k in right)
        {
            if (!merged.Contains(k))
            {
                merged.Add(k);
            }
        }
        return merged.ToArray();
    }
}
