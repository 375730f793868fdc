/*
 * Describes one attachment. Name and size are fixed at construction; the content stream, id,
 * content URL and content type stay settable so they can be filled in later.
 */
using System.IO;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class AttachmentInformation
    {
        public AttachmentInformation(string name, long size)
        {
            Name = name;
            Size = size;
        }

        public string Name { get; }
        
        public long Size { get; }
        
        public Stream Content { get; set; }
        
        public string Id { get; set; }
        
        public string ContentUrl { get; set; }
        
        public string ContentType { get; set; }
    }
}
