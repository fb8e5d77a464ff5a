/*
 * Loads a catalog of warehouse items, checks it, and resolves user-typed names to items by exact
 * or near match. The constructor builds an exact index of normalized names and aliases, and a flat
 * name list for fuzzy search. Load picks the custom file over the seed file and passes the
 * preferred-ID set in. Match first tries the exact index, then edit distance limited to names with
 * the same signature.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RallaLia.Warehouse;

public sealed class WarehouseCatalog
{
    public static string SeedDirectory => Path.Combine(AppContext.BaseDirectory, "warehouse", "interlude");
    public static string CustomPath => Path.Combine(AppPaths.DataDirectory, "warehouse_catalog.json");
    internal static readonly JsonSerializerOptions JsonOptions = new(){ PropertyNameCaseInsensitive=true, PropertyNamingPolicy=JsonNamingPolicy.CamelCase, WriteIndented=true };
    private readonly Dictionary<string,List<WarehouseItem>> _exact=new(StringComparer.Ordinal);
    private readonly List<(string Name,WarehouseItem Item)> _names=[];
    public IReadOnlyList<WarehouseItem> Items {get;}
    public IReadOnlySet<int> Preferred {get;}

    /// <summary>
    /// Blank names or repeated IDs reject the whole catalog. Disabled items and names containing
    /// "not used" are left out of both indexes.
    /// </summary>
    public WarehouseCatalog(IEnumerable<WarehouseItem> items,IReadOnlySet<int>? preferred=null)
    {
        Items=items.ToList();Preferred=preferred??new HashSet<int>();
        if(Items.Any(i=>string.IsNullOrWhiteSpace(i.Name))||Items.Select(i=>i.Id).Distinct().Count()!=Items.Count)throw new InvalidDataException("Katalog ma puste nazwy lub powtórzone ID.");
        foreach(var item in Items.Where(i=>i.Enabled && !i.Name.Contains("not used",StringComparison.OrdinalIgnoreCase)))
            foreach(var name in new[]{item.Name}.Concat(item.Aliases??[]))
            {
                var n=Normalize(name);if(n.Length==0)continue;
                // An item listing the same alias twice is stored once per key.
                if(!_exact.TryGetValue(n,out var list))_exact[n]=list=[];if(list.All(i=>i.Id!=item.Id))list.Add(item);
            }
        foreach(var(name,list) in _exact)
        {
            // A key shared by several items collapses to the one preferred item, but only if
            // exactly one of them is preferred; otherwise it stays ambiguous.
            var preferredItems=list.Where(i=>Preferred.Contains(i.Id)).ToList();if(list.Count>1&&preferredItems.Count==1){list.Clear();list.Add(preferredItems[0]);}
            _names.AddRange(list.Select(i=>(name,i)));
        }
    }

    public static WarehouseCatalog Load()
    {
        // The custom file, once it exists, fully replaces the seed catalog.
        var custom=CustomPath;var source=File.Exists(custom)?custom:Path.Combine(SeedDirectory,"catalog.json");
        var file=JsonSerializer.Deserialize<WarehouseCatalogFile>(File.ReadAllText(source),JsonOptions)??throw new InvalidDataException("Nie można odczytać katalogu Warehouse.");
        if(file.SchemaVersion!=1)throw new InvalidDataException("Nieobsługiwana wersja katalogu Warehouse.");
        return new(file.Items,Kuznia.AddC1Aliases(file.Items));
    }

    public void Save()=>WarehouseStorage.WriteAtomic(CustomPath,new WarehouseCatalogFile{Items=Items.ToList()});

    public ItemMatch Match(string name)
    {
        var n=Normalize(name);
        if(_exact.TryGetValue(n,out var exact)) return exact.Count==1?new(exact[0],"Dokładne dopasowanie",false):new(null,"Nazwa wskazuje kilka ID — wybierz przedmiot ręcznie.",false);
        // Allowed edit distance grows with length. Under 6 characters it is 0, so there is no
        // fuzzy search; 6 to 10 allows 1; 12 gives ceil(1.44)=2; 20 gives min(3, ceil(2.4))=3.
        int max=n.Length<6?0:n.Length<=10?1:Math.Min(3,(int)Math.Ceiling(n.Length*.12));if(max==0)return new(null,"Nieznana nazwa — brak w katalogu.",false);
        var best=new Dictionary<int,(int,WarehouseItem)>();var target=Signature(n);
        foreach(var(candidate,item) in _names)
        {
            // Candidates must share the target's numbers, grade and flag words, so "box 2" never
            // fuzzy-matches "box 3".
            if(Math.Abs(candidate.Length-n.Length)>max||Signature(candidate)!=target)continue;
            int d=NickMatcher.Levenshtein(n,candidate,StringComparison.Ordinal);
            // Distances up to max+1 are kept so that a near runner-up can still make the result
            // ambiguous.
            if(d<=max+1&&(!best.TryGetValue(item.Id,out var b)||d<b.Item1))best[item.Id]=(d,item);
        }
        var ranked=best.Values.OrderBy(v=>v.Item1).Take(2).ToList();
        if(ranked.Count==0||ranked[0].Item1>max)return new(null,"Nieznana nazwa — brak pewnego dopasowania.",false);
        // The best match must beat the runner-up by at least 2. Distances of 1 and 2 are rejected
        // as ambiguous.
        if(ranked.Count>1&&ranked[1].Item1-ranked[0].Item1<2)return new(null,"Podobne nazwy — dopasowanie niejednoznaczne.",false);
        return new(ranked[0].Item2,"Dopasowanie przybliżone",true);
    }

    /// <summary>
    /// Lowercases text, unifies the curly apostrophe and en dash, turns colons and brackets into
    /// spaces, rewrites "grade a" as "a-grade" and collapses spaces. For example, "Sword (Grade A)"
    /// becomes "sword a-grade".
    /// </summary>
    public static string Normalize(string value)=>Regex.Replace(Regex.Replace(Regex.Replace(value.Trim().ToLowerInvariant().Replace('’','\'').Replace('–','-'),@"[:()\[\]]"," "),@"\bgrade ([dcbas])\b","$1-grade"),@"\s+"," ").Trim();
    private static string Signature(string value)
    {
        var numbers=string.Join("|",Regex.Matches(value,@"\d+").Select(m=>m.Value));
        var tier=Regex.Match(value,@"\b(?:([dcbas])-grade|grade ([dcbas]))\b");
        var grade=Regex.Match(value,@"\b([dcbas])(?:-grade)?$");
        var g=grade.Success?grade.Groups[1].Value:tier.Success?tier.Groups[1].Value+tier.Groups[2].Value:"";
        var flags=string.Join("|",new[]{"sealed","unsealed","blessed","event","ancient","limited"}.Where(word=>Regex.IsMatch(value,@"\b"+word+@"\b")));
        // Digit runs, the grade letter and flag words joined with "/". For example, "sealed box 2
        // b-grade" gives "2/b/sealed".
        return numbers+"/"+g+"/"+flags;
    }

    public static string? GetIconPath(WarehouseItem item)
    {
        if(string.IsNullOrWhiteSpace(item.Icon))return null;
        var root=Path.GetFullPath(SeedDirectory)+Path.DirectorySeparatorChar;
        // The icon path is resolved and accepted only if it stays inside the seed directory and
        // the file exists; otherwise null is returned.
        var full=Path.GetFullPath(Path.Combine(SeedDirectory,item.Icon));
        return full.StartsWith(root,StringComparison.OrdinalIgnoreCase)&&File.Exists(full)?full:null;
    }
}
