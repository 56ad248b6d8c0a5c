/*
 * The actions a resolution can carry: navigate, instant answer, AI question, translation.
 */
namespace GalteVio.Core
{
    public enum OmniboxActionKind
    {
        Navigate,
        InstantAnswer,
        AskAi,
        TranslateText
    }
}
