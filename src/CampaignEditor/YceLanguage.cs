/*
 * Chooses which release note URL the client downloads; Program parses it by name.
 */
namespace CampaignEditor
{
    public enum YceLanguage
    {
        Japanese,
        English,
    }
}
