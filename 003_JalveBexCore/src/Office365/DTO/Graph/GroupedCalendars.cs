/*
 * Groups Graph calendars under a required id and name. Calendars starts empty rather than null.
 */
using System.Collections.Generic;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class GroupedCalendars
    {
        public required string Id { get; set; }
        
        public required string Name { get; set; }
        
        public List<Calendar> Calendars { get; set; } = [];
    }
}
