/*
 * A callback type receiving two string lists: fallback sites and unreachable sites.
 */
namespace Shared.Client.Logic.Components.Session;

public delegate void SitesUnreachableUpdatedDelegate(List<string> fallbackSites, List<string> unreachableSites);
