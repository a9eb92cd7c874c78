/*
 * Orders for listing community content: newest, downloads, plays or clears.
 */
namespace Melreren.Creator.Services;

public enum CommunitySort
{
    Newest,
    Downloads,
    Plays,
    Clears,
}
