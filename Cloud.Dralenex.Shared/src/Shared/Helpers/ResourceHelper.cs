/*
 * Reads application assets from disk and resources embedded in an assembly, returning them as
 * streams, strings, bytes or Base64. File paths are opened as given, so relative paths follow the
 * current working directory. Embedded lookups default to the assembly that contains this helper,
 * not the caller's assembly, and a missing resource comes back as a null stream that each wrapper
 * handles differently.
 */
using System.Reflection;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public static class ResourceHelper
{
    /// <summary>
    /// Joins the segments with the platform separator and lists file names only, without
    /// subdirectories. For example, ("assets","img") reads assets/img.
    /// </summary>
    public static IEnumerable<string> ListAssets(params string[] path) => 
        Directory.GetFiles(string.Join(Path.DirectorySeparatorChar, path)).Select(Path.GetFileName)!;
    public static async Task<string> ResourceAsBase64Async(string resource)
    {

        await using var _stream = await ResourceAsStreamAsync(resource);
        await using var _memoryStream = new MemoryStream();
        _stream.CopyTo(_memoryStream);
        return Convert.ToBase64String(_memoryStream.ToArray());
    }
    public static async Task<string> ResourceAsStringAsync(string resource)
    {
        await using var _stream = await ResourceAsStreamAsync(resource);
        using var _reader = new StreamReader(_stream);
        return _reader.ReadToEnd();
    }
    /// <summary>
    /// This completes synchronously despite the async signature, so the returned Task is already
    /// finished.
    /// </summary>
    public static async Task<Stream> ResourceAsStreamAsync(string resource) => File.OpenRead(resource);
    

    public static string EmbeddedStringResource(string fullyQualifiedName, Assembly? assembly = default)
    {
        // A missing resource throws KeyNotFoundException here, instead of the null that
        // EmbeddedStreamResource returns.
        using var _reader = new StreamReader(EmbeddedStreamResource(fullyQualifiedName, assembly) ?? throw new KeyNotFoundException($"nell'assembly {assembly} non è stata trovata la risorsa {fullyQualifiedName}"));
        return _reader.ReadToEnd();
    }
    public static byte[] GetEmbeddedBinaryResource(string fullyQualifiedName, Assembly? assembly = default)
    {
        // A missing resource returns null here and the copy below throws NullReferenceException.
        using var _stream = EmbeddedStreamResource(fullyQualifiedName, assembly);
        using var _memoryStream = new MemoryStream();
        _stream.CopyTo(_memoryStream);
        return _memoryStream.ToArray();
    }
    public static Stream EmbeddedStreamResource(string fullyQualifiedName, Assembly? assembly = default)
    {
        if (string.IsNullOrEmpty(fullyQualifiedName))
        {
            throw new ArgumentNullException(nameof(fullyQualifiedName));
        }

        if (assembly == null)
        {
            assembly = Assembly.GetExecutingAssembly();
        }

        // Checking the resource info first lets a missing name return null before
        // GetManifestResourceStream is reached.
        if (assembly.GetManifestResourceInfo(fullyQualifiedName) == null)
        {
            return null!;
        }

        return assembly.GetManifestResourceStream(fullyQualifiedName)!;
    }
    public static List<string> ListEmbeddedResources(string fullyQualifiedBaseName, Assembly? assembly = default)
    {
        if (string.IsNullOrEmpty(fullyQualifiedBaseName)) 
            throw new ArgumentNullException(nameof(fullyQualifiedBaseName));
        
        assembly ??= Assembly.GetExecutingAssembly();
        
        // Names are matched by a case-sensitive, culture-sensitive prefix, so the base
        // "App.Assets" also matches "App.AssetsOld.x".
        return assembly.GetManifestResourceNames() == null ? null! : assembly.GetManifestResourceNames().Where(o => o.StartsWith(fullyQualifiedBaseName)).ToList();
    }
}
