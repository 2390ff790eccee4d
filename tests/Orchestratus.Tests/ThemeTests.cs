/*
 * Checks that the Light and Dark theme dictionaries define the same resource keys, and that every
 * key the program looks up is defined in a theme or in the file that uses it. Source climbs from
 * the test output folder to the folder that holds src/Themes. KeysOf gathers the x:Key values of a
 * XAML file and, recursively, of each dictionary named in a Source attribute. The test then scans
 * .xaml and .cs files outside the themes and obj folders with regular expressions, collecting keys
 * that are defined and keys that are used.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Orchestratus.Tests;

public class ThemeTests
{
    /// <summary>
    /// The XAML namespace, so x:Key attributes can be matched by their full name.
    /// </summary>
    static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    static string Source()
    {
        // Stops at the nearest ancestor that has src/Themes and throws if no ancestor has one.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "src", "Themes"))) return Path.Combine(folder.FullName, "src");
        throw new DirectoryNotFoundException("src/Themes");
    }

    // The keys of a dictionary and of the dictionaries it merges.
    static HashSet<string> KeysOf(string file)
    {
        var document = XDocument.Load(file);
        var keys = document.Descendants().Select(e => (string?)e.Attribute(Xaml + "Key")).OfType<string>().ToHashSet();
        // Each Source path is resolved against the folder of the including file.
        foreach (var merged in document.Descendants().Select(e => (string?)e.Attribute("Source")).OfType<string>())
            keys.UnionWith(KeysOf(Path.Combine(Path.GetDirectoryName(file)!, merged)));
        return keys;
    }

    [Fact]
    public void Both_themes_define_every_key_the_program_looks_up()
    {
        var src = Source();
        var light = KeysOf(Path.Combine(src, "Themes", "Light.xaml"));
        var dark = KeysOf(Path.Combine(src, "Themes", "Dark.xaml"));
        // Checking both directions makes the two key sets equal.
        Assert.Empty(light.Except(dark));
        Assert.Empty(dark.Except(light));

        var used = new SortedSet<string>(StringComparer.Ordinal);
        var local = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(f => (f.EndsWith(".xaml") || f.EndsWith(".cs")) && !f.Contains(Path.Combine("src", "Themes"))
                                 && !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)))
        {
            var text = File.ReadAllText(file);
            // Keys defined in a scanned file count as defined for every file.
            local.UnionWith(Regex.Matches(text, "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value));
            // Names used in StaticResource and DynamicResource markup.
            used.UnionWith(Regex.Matches(text, @"\{(?:Static|Dynamic)Resource\s+([^}\s]+)\}").Select(m => m.Groups[1].Value));
            // Every string in a lookup's arguments, but the patterns of a switch inside it.
            foreach (Match call in Regex.Matches(text, @"(?:FindResource|TryFindResource|SetResourceReference)\(([^;]*?)\)\s*[;?)\]]"))
                used.UnionWith(Regex.Matches(call.Groups[1].Value, "\"([^\"]*)\"(\\s*=>)?")
                    .Where(m => !m.Groups[2].Success).Select(m => m.Groups[1].Value));
        }

        // Light stands for both themes here, since the two sets were shown to be equal.
        Assert.Equal([], used.Where(key => !local.Contains(key) && !light.Contains(key)));
        // A key known to be used guards against a scan that matched nothing and passed the check
        // above vacuously.
        Assert.Contains("WorkTabActive", used);
    }
}
