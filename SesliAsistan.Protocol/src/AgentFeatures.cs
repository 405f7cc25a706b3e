/*
 * Defines the string constant naming an agent's power feature.
 */
namespace SesliAsistan.Protocol;

public static class AgentFeatures
{
    public const string Power = "power";
}
