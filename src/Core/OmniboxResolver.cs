/*
 * Defines the immutable result of an address-bar entry, which pairs an OmniboxActionKind with its
 * payload and display hint.
 */
namespace GalteVio.Core
{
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
