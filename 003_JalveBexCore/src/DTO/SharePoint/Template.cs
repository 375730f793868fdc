/*
 * Holds a template's title, file name and raw file content bytes.
 */
namespace JalveBex.Core.DTO.SharePoint;

public class Template
{
    public string Title { get; set; }

    public string FileName { get; set; }

    public byte[] FileContent { get; set; }
}
