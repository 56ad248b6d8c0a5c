/*
 * Defines the kinds of action an address-bar entry can resolve to, plus an immutable result that
 * pairs a kind with its payload and display hint.
 */
namespace GalteVio.Core
{
    /// <summary>
    /// Kinds of action an address bar input can resolve to.
    /// </summary>
    public enum OmniboxActionKind
    {
        OpenSettingsWindow,
        RamGuardCommand,
        ZenReaderMode,
        OpenAiAskDirectly,
        InstantMathCalculation,
        TranslatePageInPlace,
        NewCleanSession,
        YoutubePremiumEnhance,
        AntiTrackerDecoyRedirect,
        NormalWebNavigation
    }

    public sealed class OmniboxResolution
    {
        public OmniboxActionKind Kind { get; }
        /// <summary>Calculated result or target URL depending on the kind.</summary>
        public string Payload { get; }
        /// <summary>Short human-friendly display hint.</summary>
        public string DisplayHint { get; }

        /// <summary>
        /// The display hint defaults to an empty string, and the properties have no setters, so a
        /// resolution is fixed once created.
        /// </summary>
        public OmniboxResolution(OmniboxActionKind kind, string payload, string displayHint = "")
        {
            Kind = kind;
            Payload = payload;
            DisplayHint = displayHint;
        }
    }
}
