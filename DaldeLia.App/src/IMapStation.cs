namespace DaldeLia.App
{
    /// <summary>Interface of the map as seen by the rest of the UI.</summary>
    internal interface IMapStation
    {
        /// <summary>
        /// These default members let an implementer skip them. It then reports false and does
        /// nothing for the hint and the switch.
        /// </summary>
        public bool RbnView => false;
        public void ShowNoRbnDataHint() { }
        public void SwitchToZbCloseHours() { }
        bool LookupShown { get; }
        string CallRbnCall { get; }
        void EndLookupRbn();
        void ShowLookupRbn(string call, (double, double)? place);
        /// <summary>Geographic position of a spotter.</summary>
        (double, double)? SpotPlace(string call);
        /// <summary>Callsign to highlight.</summary>
        string? HighlightCall { get; set; }
    }
}
