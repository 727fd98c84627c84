namespace CrestronLicensing
{
    /// <summary>
    /// Represents the current license status of the driver.
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        /// Unknown holds only until Initialize sets a state; no code path returns to it.
        /// </summary>
        Unknown,
        /// <summary>Driver is in a trial period (default 2 hours).</summary>
        Trial,
        /// <summary>Valid license. Driver operates normally (periodic re-check).</summary>
        Licensed,
        /// <summary>Trial expired with no valid license. Driver should prompt user.</summary>
        Expired,
        /// <summary>License revoked by server. Driver should disable.</summary>
        Revoked
    }
}
