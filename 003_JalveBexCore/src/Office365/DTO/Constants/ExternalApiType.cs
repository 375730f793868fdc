/*
 * Names the two back-end APIs a call can go through, EWS or Graph.
 */
namespace JalveBex.Core.Office365.DTO.Constants;

public enum ExternalApiType
{
    EWS,
    Graph
}
