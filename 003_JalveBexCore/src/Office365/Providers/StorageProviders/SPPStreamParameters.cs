/*
 * Immutable group of email, name, path, filename and extension values passed as one object; each
 * is set once in the constructor and has no setter.
 */
namespace JalveBex.Core.Office365.Providers.StorageProviders;

public sealed class SPPStreamParameters
{
    public string Email { get; }
    public string Name { get; }
    public string Path { get; }
    public string Filename { get; }
    public string FileExtension { get; }

    public SPPStreamParameters(string email, string name, string path, string filename, string fileExtension)
    {
        Email = email;
        Name = name;
        Path = path;
        Filename = filename;
        FileExtension = fileExtension;
    }
}
